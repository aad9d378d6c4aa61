using Microsoft.Extensions.Logging;

namespace Briraria.Platform.Logging
{
    /// <summary>Who and what the current call logs for.</summary>
    public class LogContextProperties
    {
        public string? UserId { get; set; }
        public string? Operation { get; set; }
        public string? ClientTraceFunction { get; set; }
    }

    /// <summary>The log context of the current asynchronous flow.</summary>
    public static class LogContext
    {
        private static readonly AsyncLocal<LogContextProperties?> _current = new();
        private static readonly LogContextProperties _empty = new();

        public static LogContextProperties Current
        {
            get => _current.Value ?? _empty;
            set => _current.Value = value;
        }
    }

    /// <summary>A rule that sets the lowest level logged for the calls it matches; an unset field matches all.</summary>
    public class LogFilterRule
    {
        public string? UserId { get; set; }
        public string? Operation { get; set; }
        public string? ClientTraceFunction { get; set; }
        public string? Source { get; set; }
        public LogLevel MinLevel { get; set; }
    }

    /// <summary>The filter rules in force; replaced as a whole when they change.</summary>
    public static class LogFilterSettings
    {
        public static IReadOnlyList<LogFilterRule> FilterRules { get; set; } = [];
    }

    /// <summary>A logger whose entries carry an event name.</summary>
    public interface ITimeLogger<T>
    {
        void LogWarning(string eventName, string message);
    }

    /// <summary>Writes <see cref="ITimeLogger{T}"/> entries to the category logger of <typeparamref name="T"/>.</summary>
    public class TimeLogger<T>(ILogger<T> logger) : ITimeLogger<T>
    {
        public void LogWarning(string eventName, string message) =>
            logger.LogWarning(new EventId(0, eventName), "{Message}", message);
    }
}

namespace Briraria.Platform.Logging.Internal
{
    /// <summary>What a log level check is made for.</summary>
    public class LogLevelEnabledProperties
    {
        public string UserId { get; set; } = string.Empty;
        public string Operation { get; set; } = string.Empty;
        public string ClientTraceFunction { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
    }

    public static class LogHelper
    {
        /// <summary>
        /// True when no filter rule matches, else when the level reaches the minimum of the rule that matches most fields.
        /// </summary>
        public static bool IsLogLevelEnabled(LogLevelEnabledProperties properties, LogLevel level)
        {
            static int Match(string? ruleValue, string value) =>
                ruleValue == null ? 0 : string.Equals(ruleValue, value, StringComparison.OrdinalIgnoreCase) ? 1 : -100;

            var rule = LogFilterSettings.FilterRules
                .Select(r => (Rule: r, Score: Match(r.UserId, properties.UserId) + Match(r.Operation, properties.Operation)
                    + Match(r.ClientTraceFunction, properties.ClientTraceFunction) + Match(r.Source, properties.Source)))
                .Where(r => r.Score >= 0)
                .OrderByDescending(r => r.Score)
                .Select(r => r.Rule)
                .FirstOrDefault();

            return rule == null || level >= rule.MinLevel;
        }
    }
}
