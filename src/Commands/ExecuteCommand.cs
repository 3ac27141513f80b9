/*
 * Builds the root "schematool" command line, attaches one subcommand per registered commandlet,
 * and runs the parser on the given arguments. When no subcommand is named, the root handler logs
 * an ASCII logo and shows help. Otherwise the matched subcommand's handler runs, and its return
 * value becomes the exit code.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.CommandLineUtils;
using Microsoft.Extensions.Logging;
using Sitecore.Framework.Conditions;

namespace Sitecore.Framework.Publishing.Data.Tools.Commands
{
    public class ExecuteCommand
    {
        private readonly IEnumerable<ICommandlet> _commandlets;
        private readonly ILogger<ExecuteCommand> _logger;

        public ExecuteCommand(IEnumerable<ICommandlet> commandlets, ILogger<ExecuteCommand> logger)
        {
            Condition.Requires(commandlets, nameof(commandlets)).IsNotNull();
            Condition.Requires(logger, nameof(logger)).IsNotNull();
			
            _commandlets = commandlets;
            _logger = logger;
        }

        public int Execute(string[] args)
        {
            var app = new CommandLineApplication(throwOnUnexpectedArg: true)
            {
                Name = "schematool",
                Description = "Use this tool to upgrade - or downgrade - the publishing service database schema."
            };

            app.HelpOption(Constants.HelpOptionTemplate);
            // The verbose flag is declared here so the root parser, which throws on unknown
            // arguments, accepts it and lists it in help; Program removes the first occurrence
            // before parsing.
            app.Option("-v|--verbose", "Enable verbose output", CommandOptionType.NoValue);

            // Each Create call builds a new command object, so every Execute gets its own options.
            app.Commands.AddRange(_commandlets.Select(x => x.Create()));

            app.OnExecute(() =>
            {
                PrintLogo();
                app.ShowHelp();
                return 0;
            });

            return app.Execute(args);
        }

        /// <summary>
        /// Writes through the logger at Information level, so the logo reaches both the console and
        /// the rolling log file.
        /// </summary>
        public void PrintLogo()
        {
            _logger.LogInformation("             _      _____                    ____                     ");
            _logger.LogInformation("    _________)\\____/    /___      _______   /   (_____  ________      ");
            _logger.LogInformation("   /   .______   _     /   /\\____/   _   \\_/  _  _    \\/    _   \\     ");
            _logger.LogInformation("  _\\_____   \\/   /____/_   _     \\   / ______  \\/     /    /    (_    ");
            _logger.LogInformation(" /      /    \\  /      /   /     /    /     /  /     /    _      /\\   ");
            _logger.LogInformation("/_______     /________/___/     /_____     /__/     /\\___/      / /   ");
            _logger.LogInformation("\\______/____/\\________\\__/_____/\\____/____/\\_/_____/ /\\_/______/ /    ");
            _logger.LogInformation("       \\____\\/ [ TOOL ]  \\_____\\/    \\____\\/ \\_____\\/   \\______\\/     ");
        }
    }
}
