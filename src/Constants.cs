/*
 * Option templates shared by the commands; '|' separates aliases and <Version> names the value.
 */
using System;

namespace Sitecore.Framework.Publishing.Data.Tools
{
    public sealed class Constants
    {
        public const string HelpOptionTemplate = "-?|-h|--help";
        public const string VersionOptionTemplate = "--version <Version>";
        public const string ForceOptionTemplate = "-f|--force";
    }
}
