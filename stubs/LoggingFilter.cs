// Stand-in for Microsoft.Extensions.Logging.Filter 1.x, which is not served: FilterLoggerSettings and
// ILoggerFactory.WithFilter. A provider added through the returned factory only passes a message when its level
// reaches the level of the longest settings key that starts the logger's category, else of "Default".
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Extensions.Logging
{
    public class FilterLoggerSettings : Dictionary<string, LogLevel>
    {
    }

    public static class FilterLoggerFactoryExtensions
    {
        public static ILoggerFactory WithFilter(this ILoggerFactory loggerFactory, FilterLoggerSettings settings)
        {
            return new FilterLoggerFactory(loggerFactory, settings);
        }

        private class FilterLoggerFactory : ILoggerFactory
        {
            private readonly ILoggerFactory _innerFactory;
            private readonly FilterLoggerSettings _settings;

            public FilterLoggerFactory(ILoggerFactory innerFactory, FilterLoggerSettings settings)
            {
                _innerFactory = innerFactory;
                _settings = settings;
            }

            public void AddProvider(ILoggerProvider provider) => _innerFactory.AddProvider(new FilterLoggerProvider(provider, _settings));

            public ILogger CreateLogger(string categoryName) => _innerFactory.CreateLogger(categoryName);

            public void Dispose() => _innerFactory.Dispose();
        }

        private class FilterLoggerProvider : ILoggerProvider
        {
            private readonly ILoggerProvider _innerProvider;
            private readonly FilterLoggerSettings _settings;

            public FilterLoggerProvider(ILoggerProvider innerProvider, FilterLoggerSettings settings)
            {
                _innerProvider = innerProvider;
                _settings = settings;
            }

            public ILogger CreateLogger(string categoryName)
            {
                // A category that no key starts, with no "Default" key, gets default(LogLevel),
                // which is Trace, so every message passes; Microsoft's filter logs nothing then.
                // Keys also match here as raw ordinal prefixes, so "Sitecore.Pub" matches
                // "Sitecore.Publishing", while Microsoft's filter only matches whole dot-separated
                // segments.
                var key = _settings.Keys
                    .Where(x => categoryName.StartsWith(x, StringComparison.Ordinal))
                    .OrderByDescending(x => x.Length)
                    .FirstOrDefault() ?? "Default";

                return new FilterLogger(_innerProvider.CreateLogger(categoryName), _settings.GetValueOrDefault(key));
            }

            public void Dispose() => _innerProvider.Dispose();
        }

        private class FilterLogger : ILogger
        {
            private readonly ILogger _innerLogger;
            private readonly LogLevel _minimumLevel;

            public FilterLogger(ILogger innerLogger, LogLevel minimumLevel)
            {
                _innerLogger = innerLogger;
                _minimumLevel = minimumLevel;
            }

            public bool IsEnabled(LogLevel logLevel) => logLevel >= _minimumLevel && _innerLogger.IsEnabled(logLevel);

            public IDisposable BeginScope<TState>(TState state) => _innerLogger.BeginScope(state);

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (IsEnabled(logLevel))
                {
                    _innerLogger.Log(logLevel, eventId, state, exception, formatter);
                }
            }
        }
    }
}
