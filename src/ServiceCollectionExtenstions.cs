/*
 * Registers the root command and the four commandlets as singletons; ExecuteCommand receives every
 * ICommandlet registration as a sequence, in this order, as its subcommands.
 */
using Microsoft.Extensions.DependencyInjection;
using Sitecore.Framework.Publishing.Data.Tools.Commands;

namespace Sitecore.Framework.Publishing.Data.Tools
{
    public static class ServiceCollectionExtenstions
    {
        public static IServiceCollection AddCommandlets(this IServiceCollection services)
        {
            services.AddSingleton<ExecuteCommand>();
            services.AddSingleton<ICommandlet, ListCommandlet>();
            services.AddSingleton<ICommandlet, UpgradeCommandlet>();
            services.AddSingleton<ICommandlet, DowngradeCommandlet>();
            services.AddSingleton<ICommandlet, ResetCommandlet>();
            return services;
        }
    }
}
