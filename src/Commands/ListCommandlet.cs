/*
 * Builds the "list" subcommand, which fetches schema information from the installer once and
 * prints it as a tab-separated table grouped by database. Without --details it prints one summary
 * row per database. With --details it prints a heading for each database and one row per schema
 * entry under it. Both paths return exit code 0.
 */
using System;
using System.Linq;
using Microsoft.Extensions.CommandLineUtils;
using Microsoft.Extensions.Logging;
using Sitecore.Framework.Conditions;

namespace Sitecore.Framework.Publishing.Data.Tools.Commands
{
    public class ListCommandlet : ICommandlet
    {
        private readonly ISchemaInstaller _schemaInstaller;
        private readonly ILogger<ListCommandlet> _logger;

        public ListCommandlet(ISchemaInstaller schemaInstaller, ILogger<ListCommandlet> logger)
        {
            Condition.Requires(schemaInstaller, nameof(schemaInstaller)).IsNotNull();

            _schemaInstaller = schemaInstaller;
            _logger = logger;
        }

        public CommandLineApplication Create()
        {
            var app = new CommandLineApplication(throwOnUnexpectedArg: true);

            app.Name = "list";
            app.Description = "Lists the installed/available schema versions";
            app.HelpOption(Constants.HelpOptionTemplate);

            var detailsOption = app.Option(
                "-d|--details",
                "display more details about the schema versions",
                CommandOptionType.NoValue);

            // The installer is queried once per run, and the result is enumerated only by the
            // printer the option selects.
            app.OnExecute(async () =>
            {
                var schemaInfo = await _schemaInstaller.GetSchemaInformation();
                if (detailsOption.HasValue())
                {
                    PrintDetailedSchemaVersions(schemaInfo);
                }
                else
                {
                    PrintSchemaVersions(schemaInfo);
                }

                return 0;
            });

            return app;
        }

        /// <summary>
        /// Groups keep the order in which each database first appears in the input, and rows inside
        /// a group keep their input order.
        /// </summary>
        private void PrintDetailedSchemaVersions(System.Collections.Generic.IEnumerable<SchemaInformation> info)
        {
            // Single-space entries are logged as blank separator lines.
            _logger.LogInformation(" ");
            foreach (var db in info.GroupBy(x => x.Database))
            {
                _logger.LogInformation($"Database: [ {db.Key} ]");
                _logger.LogInformation(" ");
                _logger.LogInformation("Installed version\tAvailable version\tSchema");
                _logger.LogInformation("-----------------\t-----------------\t----------");
                foreach (var result in db.ToArray())
                {
                    // Strip the common namespace prefix from the schema name
                    var schemaName = result.Name.Replace("Sitecore.Framework.Publishing.", string.Empty);
                    // Extra tabs after each bracketed value keep the columns roughly aligned under
                    // the two header lines above.
                    _logger.LogInformation($"[ {result.InstalledVersion} ]\t\t\t[ {result.AvailableVersion} ] \t\t\t[ {schemaName} ]");
                }
                _logger.LogInformation(" ");
            }
        }

        private void PrintSchemaVersions(System.Collections.Generic.IEnumerable<SchemaInformation> info)
        {
            _logger.LogInformation(" ");
            _logger.LogInformation("Installed version\tAvailable version\tDatabase");
            _logger.LogInformation("-----------------\t-----------------\t----------");

            foreach (var db in info.GroupBy(x => x.Database))
            {
                // Calculate the installed version
                var data = db.ToArray();
                // Both columns take the maximum over the database's entries, and the two maxima
                // can come from different schemas; for example, installed 3 and 5 with available 5
                // and 6 show [ 5 ] and [ 6 ].
                var installedVersion = $"[ {data.Max(x => x.InstalledVersion)} ]";

                // Calculate the available version
                var availableVersion = $"[ {data.Max(x => x.AvailableVersion)} ]";

                _logger.LogInformation($"{installedVersion}\t\t\t{availableVersion}\t\t\t[ {db.Key} ]");
            }
            _logger.LogInformation(" ");
        }
    }
}
