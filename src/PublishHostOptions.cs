/*
 * Settings bound from the Sitecore:Publishing configuration section; the service list and log
 * level keep these defaults when the section lacks them.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Sitecore.Framework.Publishing.Data.Tools
{
    public class PublishHostOptions
    {
        public List<ConfigurationServiceType> Services { get; set; } = new List<ConfigurationServiceType>();

        public LogLevel LogLevel { get; set; } = LogLevel.Information;
    }
}
