/*
 * Builds the "reset" subcommand, which removes the whole schema and then installs it again up to a
 * chosen version. The handler reads the latest available version first and resolves the target
 * from --version. A negative target or one above the latest available version is rejected with -1.
 * The databases change only when --force is given.
 */
using Microsoft.Extensions.CommandLineUtils;
using Microsoft.Extensions.Logging;
using Sitecore.Framework.Conditions;

namespace Sitecore.Framework.Publishing.Data.Tools.Commands
{ 
    public class ResetCommandlet : ICommandlet
    {
		private readonly ISchemaInstaller _schemaInstaller;
        private readonly ILogger<ResetCommandlet> _logger;

        public ResetCommandlet(ISchemaInstaller schemaInstaller, ILogger<ResetCommandlet> logger)
        {
			Condition.Requires(schemaInstaller, nameof(schemaInstaller)).IsNotNull();
			Condition.Requires(logger, nameof(logger)).IsNotNull();

			_schemaInstaller = schemaInstaller;
            _logger = logger;
        }

        public CommandLineApplication Create()
        {
            var app = new CommandLineApplication(throwOnUnexpectedArg: true);

            app.Name = "reset";
            app.Description = "Drop then re-creates the database schema";
            app.HelpOption(Constants.HelpOptionTemplate);
            var commandOptionVersion = app.Option(
                Constants.VersionOptionTemplate,
                "The schema version to reset to",
                CommandOptionType.SingleValue);

            var commandOptionForce = app.Option(
                Constants.ForceOptionTemplate,
                "force modifying the schema",
                CommandOptionType.NoValue);
			
            app.OnExecute(async () =>
            {
                var availableVersion = await _schemaInstaller.GetLatestAvailableVersion();
                var upgradeToVersion = 0;
                if (commandOptionVersion.HasValue())
                {
                    // int.Parse throws on non-numeric text instead of reaching the range check.
                    upgradeToVersion = int.Parse(commandOptionVersion.Value());
                    if (upgradeToVersion < 0)
                    {
                        _logger.LogInformation("Schema version must be greater than or equal zero.");
                        return -1;
                    }
                }
                // A missing or zero --version both mean the latest available version, so a reset
                // cannot target 0; with 7 available, --version 0 becomes 7 and --version 4 stays
                // 4.
                upgradeToVersion = upgradeToVersion == 0 ? availableVersion : upgradeToVersion;

                // Anything above the available version, such as 9 when 7 is the latest, is
                // refused.
                if (upgradeToVersion > availableVersion)
                {
                    _logger.LogInformation($"The value of the schema version cannot be greater than {availableVersion}");
                    return -1;
                }

                if (commandOptionForce.HasValue())
                {
                    _logger.LogInformation($"Removing the existing schema");
                    // Downgrade(0) runs first so Upgrade starts from an empty schema; the awaits
                    // run in sequence, and an exception in the first stops the second.
                    await _schemaInstaller.Downgrade(0);
                    _logger.LogInformation($"Existing schema is removed successfully");
					
                    _logger.LogInformation($"Upgrading to version {upgradeToVersion}");
                    await _schemaInstaller.Upgrade(upgradeToVersion);
                    _logger.LogInformation($"The schema is upgraded successfully");
                }
                else
                {
					// Without --force only these messages are logged and the exit code is 0.
					_logger.LogInformation($"You are about to reset the databases schema to version [ {upgradeToVersion} ]");
                    _logger.LogInformation($"Please use the force option <{Constants.ForceOptionTemplate}> if you still want to proceed.");
                }

                return 0;
            });

            return app;
        }      
    }
}
