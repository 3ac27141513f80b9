/*
 * Entry point that strips the verbose flag, builds the dependency container through Startup,
 * configures logging and hands the remaining arguments to ExecuteCommand, whose result is the exit
 * code. Any exception thrown along the way is reported by PrintErrors and turns into exit code -1.
 */
using System;
using System.Linq;
using Microsoft.DotNet.Cli.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Sitecore.Framework.Publishing.Data.Tools.Commands;

namespace Sitecore.Framework.Publishing.Data.Tools
{
    public class Program
    {
        /// <summary>
        /// Stays null until logging is configured, which tells PrintErrors whether it can log or
        /// must write to standard error.
        /// </summary>
        private static ILogger _logger = null;

        public static int Main(string[] args)
        {
            try
            {
                var services = new ServiceCollection();
                services.AddLogging();

                // Runs before logging is set up because its result picks the log level, and it
                // rewrites args, so the flag is gone before the arguments are logged and parsed.
                bool verboseEnabled = HandleVerbose(ref args);
                var startup = new Startup();
                startup.ConfigureServices(services);

                var serviceProvider = services.BuildServiceProvider();
                var loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
                startup.ConfigureLogging(loggerFactory, verboseEnabled);

                _logger = loggerFactory
                    .CreateLogger<Program>();

                _logger.LogInformation("schematool.exe " + string.Join(" ", args));
                return serviceProvider.GetRequiredService<ExecuteCommand>()
                    .Execute(args);
            }
            catch (Exception ex)
            {
                PrintErrors(ex);
            }

            return -1;
        }

        /// <summary>
        /// Removes only the first -v or --verbose and sets the verbose environment variable; for
        /// example, upgrade -v --force becomes upgrade --force and returns true.
        /// </summary>
        private static bool HandleVerbose(ref string[] args)
        {
            for (int i = 0; i < args.Length; ++i)
            {
                var arg = args[i];
                if (arg == "-v" || arg == "--verbose")
                {
                    Environment.SetEnvironmentVariable(
                        CommandContext.Variables.Verbose,
                        bool.TrueString);

                    args = args.Take(i)
                        .Concat(args.Skip(i + 1))
                        .ToArray();

                    return true;
                }
            }

            return false;
        }

        private static void PrintErrors(Exception ex)
        {
            if (_logger == null)
            {
                Console.Error.WriteLine(ex.ToString());
                return;
            }

            _logger.LogError(ex.Message);
            // The full exception text goes out at Debug, which the filter shows only in verbose
            // mode; each inner exception of an AggregateException is reported the same way.
            _logger.LogDebug(ex.ToString());

            var exception = ex as AggregateException;
            if (exception != null)
            {
                foreach (var inner in exception.InnerExceptions)
                {
                    _logger.LogError(inner.Message);
                    _logger.LogDebug(inner.ToString());
                }
            }
        }
    }
}
