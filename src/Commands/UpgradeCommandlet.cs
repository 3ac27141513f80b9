/*
 * Builds the "upgrade" subcommand, which moves database schemas to a target version. Create wires
 * up help and version options. The execute handler reads schema information from the installer and
 * picks a target version, which defaults to the highest available one. It then checks that
 * version, calls Upgrade, and logs one summary line per database. The handler returns 0 on success
 * and -1 when the version is rejected.
 */
using System;
using System.Linq;
using Microsoft.DotNet.Cli.Utils;
using Microsoft.Extensions.CommandLineUtils;
using Microsoft.Extensions.Logging;
using Sitecore.Framework.Conditions;

namespace Sitecore.Framework.Publishing.Data.Tools.Commands
{
    public class UpgradeCommandlet : ICommandlet
    {
        private readonly ISchemaInstaller _schemaInstaller;
        private readonly ILogger<UpgradeCommandlet> _logger;

        public UpgradeCommandlet(ISchemaInstaller schemaInstaller, ILogger<UpgradeCommandlet> logger)
        {
            // Null dependencies fail here at construction instead of later when the command runs.
            Condition.Requires(schemaInstaller, nameof(schemaInstaller)).IsNotNull();
            Condition.Requires(logger, nameof(logger)).IsNotNull();

            _schemaInstaller = schemaInstaller;
            _logger = logger;
        }

        public CommandLineApplication Create()
        {
            // Unknown arguments raise an error instead of being collected silently.
            var command = new CommandLineApplication(throwOnUnexpectedArg: true);
            command.Name = "upgrade";
            command.Description = "Upgrade the schema to a specific/latest version";
            command.HelpOption(Constants.HelpOptionTemplate);
            var versionOption = command.Option(Constants.VersionOptionTemplate, "The schema version to upgrade to", CommandOptionType.SingleValue);

            // The integer returned from this handler becomes the command's exit code.
            command.OnExecute(async () =>
            {
                var currentSchemaInfo = (await _schemaInstaller.GetSchemaInformation()).ToArray();
                // Max needs at least one schema entry from the installer.
                var installedVersion = currentSchemaInfo.Max(x => x.InstalledVersion);
                var availableVersion = currentSchemaInfo.Max(x => x.AvailableVersion);
                // Zero means "latest": both an absent option and an explicit 0 resolve to
                // availableVersion.
                var version = 0;

                if (versionOption.HasValue())
                {
                    // int.Parse throws on non-numeric input.
                    version = int.Parse(versionOption.Value());
                    if (version < 0)
                    {
                        _logger.LogInformation("Schema version must be greater than or equal zero.");
                        return -1;
                    }
                }

                // For example, with available versions 5 and 7, omitting --version gives 7, and
                // --version 6 stays 6.
                version = version == 0 ? availableVersion : version;

                // The upper bound is the newest available version. With available versions 5 and 7
                // the limit is 7, even for the database that stops at 5.
                if (version > availableVersion)
                {
                    _logger.LogInformation($"The value of the schema version must be less than or equal to {availableVersion}");
                    return -1;
                }

                _logger.LogInformation($"Upgrading all databases to version [ {version} ]\r\n");

                var result = await _schemaInstaller.Upgrade(version);

                // One database may return several step results. The lowest FromVersion and the
                // highest ToVersion summarise it, so steps 2=>3 and 3=>4 report as v2 => v4.
                foreach (var database in result.GroupBy(x => x.Database))
                {
                    var from = database.ToArray().Min(x => x.FromVersion);
                    var to = database.ToArray().Max(x => x.ToVersion);

                    // Equal bounds mean no step changed this database, so it is reported as
                    // skipped.
                    if (from == to)
                    {
                        _logger.LogInformation($"Database: [ {database.Key} ] ... SKIPPED (Already v{from})");
                    }
                    else
                    {
                        _logger.LogInformation($"Database: [ {database.Key} ] ... COMPLETE [ v{from} => v{to} ]");
                    }
                }

                // Writes a blank separator line to console output after the per-database summary.
                Reporter.Output.WriteLine(" ");

                return 0;
            });

            return command;
        }
    }
}
