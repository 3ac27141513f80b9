/*
 * Reads publishing settings from environment variables and sc.* configuration files on
 * construction. It adds their service entries and the commandlets to the container and wires
 * Serilog into the logger factory. Program calls ConfigureServices before building the provider
 * and ConfigureLogging after, with the verbose flag choosing the level.
 */
using System;
using System.IO;
using Microsoft.DotNet.Cli.Utils;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.PlatformAbstractions;
using Serilog;
using Serilog.Events;

namespace Sitecore.Framework.Publishing.Data.Tools
{
    public class Startup
    {
        private static readonly string _configFolderName = "config";
        /// <summary>
        /// Unlike the application folder below, this path is relative and is not combined with the
        /// application base path.
        /// </summary>
        private static readonly string _globalConfigFolderName = Path.Combine(_configFolderName, "global");
        private static readonly string _appConfigFolder = Path.Combine(PlatformServices.Default.Application.ApplicationBasePath, _configFolderName, "sitecore");
        private static readonly string _appLogFolder= PlatformServices.Default.Application.ApplicationBasePath;
        private readonly PublishHostOptions _options;

        public Startup()
        {
            _options = BuildOptions();
        }

        public void ConfigureServices(IServiceCollection services)
        {
            _options.Services.ForEach(x => services.Add(x));
            // The minimum level is Trace here, so the category filter in ConfigureLogging decides
            // what is shown.
            services.AddLogging(x => x.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace));

            services.AddCommandlets();
        }
        
        public void ConfigureLogging(ILoggerFactory loggerFactory, bool verbose)
        {
            // Serilog accepts every level; output goes to the console, a dated rolling log file,
            // and a second rolling file that keeps only Error and above.
            var logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.LiterateConsole(
                    outputTemplate: "[{Timestamp:HH:mm:ss} {Level}] {Message}{NewLine}{Exception}")
                .WriteTo.RollingFile(
                    Path.Combine(_appLogFolder, "SchemaTool-{Date}.log"))
                .WriteTo.RollingFile(
                    Path.Combine(_appLogFolder, "SchemaTool-Errors-{Date}.log"), 
                    restrictedToMinimumLevel: LogEventLevel.Error)
                .CreateLogger();

            // Both the Default and Sitecore categories drop to Trace in verbose mode and stay at
            // Information otherwise.
            loggerFactory.WithFilter(new FilterLoggerSettings
            {
                { "Default", verbose ? Microsoft.Extensions.Logging.LogLevel.Trace : Microsoft.Extensions.Logging.LogLevel.Information },
                { "Sitecore", verbose ? Microsoft.Extensions.Logging.LogLevel.Trace : Microsoft.Extensions.Logging.LogLevel.Information },
            }).AddSerilog(logger);
        }

        private PublishHostOptions BuildOptions()
        {
            // Matches files named sc.* at any depth, ignoring case.
            var glob = new Matcher(StringComparison.InvariantCultureIgnoreCase);
            glob.AddInclude("**/sc.*");

            // Sources added later override earlier ones for the same key, so global files win over
            // application files, which win over environment variables.
            var section = new ConfigurationBuilder()
                .AddEnvironmentVariables()
                .AddFiles(glob, _appConfigFolder, optional: false, reloadOnChange: false)
                .AddFiles(glob, _globalConfigFolderName, optional: false, reloadOnChange: true)
                .Build(true)
                .GetSection("Sitecore:Publishing");

            return section.As<PublishHostOptions>();
        }
    }
}
