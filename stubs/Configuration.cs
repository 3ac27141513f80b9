// Stand-in for the maker's configuration library, which can't be had: the configuration extensions that Startup
// calls, and ConfigurationServiceType, the service registrations bound from "Sitecore:Publishing:Services".
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileSystemGlobbing;

namespace Microsoft.Extensions.Configuration
{
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Adds every XML or JSON file that the matcher finds under the folder, in ordinal order of their paths; a
        /// relative folder is taken from the working folder.
        /// </summary>
        public static IConfigurationBuilder AddFiles(this IConfigurationBuilder builder, Matcher matcher, string folder, bool optional, bool reloadOnChange)
        {
            folder = Path.GetFullPath(folder);
            if (!Directory.Exists(folder))
            {
                return optional ? builder : throw new DirectoryNotFoundException($"The configuration folder '{folder}' does not exist.");
            }

            foreach (var file in matcher.GetResultsInFullPath(folder).OrderBy(x => x, StringComparer.Ordinal))
            {
                var extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension == ".xml")
                {
                    builder.AddXmlFile(file, optional, reloadOnChange);
                }
                else if (extension == ".json")
                {
                    builder.AddJsonFile(file, optional, reloadOnChange);
                }
            }

            return builder;
        }

        /// <summary>
        /// The maker's flag has no counterpart here: the configuration is built from the sources as they stand.
        /// </summary>
        public static IConfigurationRoot Build(this IConfigurationBuilder builder, bool flag)
        {
            return builder.Build();
        }

        /// <summary>
        /// Binds the configuration to a new T; keys that the configuration lacks keep T's defaults.
        /// </summary>
        public static T As<T>(this IConfiguration configuration) where T : new()
        {
            var options = new T();
            configuration.Bind(options);
            return options;
        }
    }

    /// <summary>
    /// One service from configuration: the assembly-qualified names of its implementation (Type) and of the service
    /// it is registered as (As, else the implementation itself), its lifetime, and the options section that is
    /// handed to the implementation's constructor.
    /// </summary>
    public class ConfigurationServiceType
    {
        public string Type { get; set; }

        public string As { get; set; }

        public ServiceLifetime Lifetime { get; set; } = ServiceLifetime.Singleton;

        public IConfigurationSection Options { get; set; }

        public static implicit operator ServiceDescriptor(ConfigurationServiceType service)
        {
            var implementationType = System.Type.GetType(service.Type, throwOnError: true);
            return new ServiceDescriptor(
                service.As == null ? implementationType : System.Type.GetType(service.As, throwOnError: true),
                provider => ActivatorUtilities.CreateInstance(provider, implementationType, service.Options),
                service.Lifetime);
        }
    }
}
