/*
 * Warns when opening a database connection takes longer than a threshold, which defaults to 100ms
 * and can be overridden from configuration. Synchronous and asynchronous open events both pass
 * their duration and connection id to one shared check.
 */
namespace Briraria.Platform.Storage.EntityFrameworkCore.Interceptors;

using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

/// <summary>
/// Logs a warning for any database connection opening that exceeds 100ms (configurable)
/// in total time taken.
/// </summary>
public class LongConnectionInterceptor : DbConnectionInterceptor
{
    private readonly ILogger<LongConnectionInterceptor>? _logger;
    private readonly TimeSpan _threshold;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="logger">The logger to use.</param>
    /// <param name="configuration">The application configuration.</param>
    public LongConnectionInterceptor(
        ILogger<LongConnectionInterceptor>? logger = null,
        IConfiguration? configuration = null)
    {
        _logger = logger;
        var raw = configuration?["Briraria:LongConnectionInterceptor:LongConnectionThreshold"];
        // A missing, blank or unparsable value falls back to 100ms. The value goes through
        // TimeSpan.TryParse, so 00:00:00.250 means 250ms, while a bare number such as 250 is read
        // as days.
        _threshold = !string.IsNullOrWhiteSpace(raw) && TimeSpan.TryParse(raw, out var parsed)
            ? parsed
            : TimeSpan.FromMilliseconds(100);
    }

    /// <inheritdoc/>
    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        LogIfSlow(eventData.ConnectionId, eventData.Duration);
        base.ConnectionOpened(connection, eventData);
    }

    /// <inheritdoc/>
    public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        LogIfSlow(eventData.ConnectionId, eventData.Duration);
        await base.ConnectionOpenedAsync(connection, eventData, cancellationToken);
    }

    private void LogIfSlow(Guid connectionId, TimeSpan duration)
    {
        // The comparison is strict, so a duration equal to the threshold is not logged. The logged
        // milliseconds are truncated, so 100.9ms is written as 100.
        if (duration > _threshold)
        {
            _logger?.LogWarning(
                LongConnectionTemplate,
                (int)duration.TotalMilliseconds,
                connectionId);
        }
    }

    private const string LongConnectionTemplate = "Long connection opening: {Elapsed}ms (ConnectionId: {ConnectionId})";
}
