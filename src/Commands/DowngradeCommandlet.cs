/*
 * Builds the "downgrade" subcommand, which lowers every database's schema to a target version
 * through the injected schema installer. The handler parses and checks --version, then reads the
 * latest installed version. It returns -1 when nothing is installed or when the target is not
 * below that version. Only with --force does it call Downgrade and log one summary line per
 * database; without it, it prints a warning and returns 0 with nothing changed.
 */
using System;
using System.Linq;
using Microsoft.DotNet.Cli.Utils;
using Microsoft.Extensions.CommandLineUtils;
using Microsoft.Extensions.Logging;
using Sitecore.Framework.Conditions;

namespace Sitecore.Framework.Publishing.Data.Tools.Commands
{ 
    public class DowngradeCommandlet : ICommandlet
    {
        private readonly ISchemaInstaller _schemaInstaller;
        private readonly ILogger<DowngradeCommandlet> _logger;

        public DowngradeCommandlet(ISchemaInstaller schemaInstaller, ILogger<DowngradeCommandlet> logger)
        {
			Condition.Requires(schemaInstaller, nameof(schemaInstaller)).IsNotNull();
			Condition.Requires(logger, nameof(logger)).IsNotNull();

			_schemaInstaller = schemaInstaller;
            _logger = logger;
        }

        public CommandLineApplication Create()
        {
            var app = new CommandLineApplication(throwOnUnexpectedArg: true);

            app.Name = "downgrade";
            app.Description = "Downgrade the schema to a specific version";
            app.HelpOption(Constants.HelpOptionTemplate);
            var commandOptionVersion = app.Option(
                Constants.VersionOptionTemplate,
                "The schema version to downgrade to",
                CommandOptionType.SingleValue);

            var commandOptionForce = app.Option(
                Constants.ForceOptionTemplate,
                "force modifying the schema",
                CommandOptionType.NoValue);

            app.OnExecute(async () =>
            {
                // With no --version the target stays 0, so the default is a full downgrade that
                // removes every schema version.
                var downgradeToVersion = 0;
                if (commandOptionVersion.HasValue())
                {
                    // int.Parse throws on text that is not a whole number, so such input ends the
                    // command with an exception rather than the -1 return below.
                    downgradeToVersion = int.Parse(commandOptionVersion.Value());
                    if (downgradeToVersion < 0)
                    {
                        _logger.LogInformation("Schema version must be greater than or equal zero.");
                        return -1;
                    }
                }

                var currentVersion = await _schemaInstaller.GetLatestInstalledVersion();
                // A latest installed version of 0 means there is no schema to remove.
                if (currentVersion == 0)
                {
                    _logger.LogInformation($"There is no existing schema to downgrade!");
                    return -1;
                }

                // The target must be strictly below the installed version; for example, installed
                // 3 with --version 3 or 5 fails and suggests version 2.
                if (downgradeToVersion >= currentVersion)
                {
                    _logger.LogInformation($"Cannot downgrade the schema to version {downgradeToVersion}. Please downgrade to version {currentVersion - 1}");
                    // At version 1 the only valid target is 0, so the "or lower" suffix is added
                    // only above 1, and it goes out as a separate log entry.
                    if (currentVersion > 1)
                    {
                        _logger.LogInformation($" or lower.");
                    }
                    return -1;
                }

                if (commandOptionForce.HasValue())
                {
                    _logger.LogInformation($"Downgrading all databases to version [ {downgradeToVersion} ]\r\n");

                    // Downgrade the schema
                    var result = await _schemaInstaller.Downgrade(downgradeToVersion);
                    // Results are grouped per database; from is the maximum and to the minimum over
                    // that database's steps.
                    foreach (var item in result.GroupBy(x => x.Database))
                    {
                        // For example, steps 3 to 2 and 2 to 1 on one database give from 3 and to
                        // 1.
                        var from = item.ToArray().Max(x => x.FromVersion);
                        var to = item.ToArray().Min(x => x.ToVersion);

                        _logger.LogInformation($"Database: [ {item.Key}] ... COMPLETE [ v{from} => v{to} ]\r\n");
                    }
                }
                else
                {
                    // These lines go through Reporter.Output rather than the logger, so they reach
                    // the console but not the log files.
                    Reporter.Output.WriteLine($"You are about to downgrade all databases to version [ {downgradeToVersion} ]");
                    Reporter.Output.WriteLine($"Please use the force option <{Constants.ForceOptionTemplate}> if you still want to proceed.");
                }
                return 0;
            });

            return app;
        }
    }
}
