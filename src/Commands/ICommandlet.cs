/*
 * Contract for a component that builds one command-line subcommand.
 */
using Microsoft.Extensions.CommandLineUtils;

namespace Sitecore.Framework.Publishing.Data.Tools.Commands
{
    public interface ICommandlet
    {
        CommandLineApplication Create();
    }
}
