/*
 * Warns about database commands that take more than 2000ms. Scalar and non-query commands are
 * checked as soon as they finish, using the execution time alone. For reader commands, the
 * execution event is parked in a concurrent map keyed by command id. The check then waits until
 * the reader is being disposed, when the stored execution time and the reading time are added and
 * judged together. The logger is optional; without one every check still runs but nothing is
 * written.
 */
namespace Briraria.Platform.Storage.EntityFrameworkCore.Interceptors;

using System.Collections.Concurrent;
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

/// <summary>
/// Logs a warning for any database command whose execution, or execution together with
/// the usage of its associated DbDataReader, exceeds 2000ms in total time taken.
/// </summary>
public class LongCommandInterceptor : DbCommandInterceptor
{
    private ILogger<LongCommandInterceptor>? _logger;
    private const double MaxDuration = 2000.0;
    /// <summary>
    /// Holds execution events of readers that are not yet disposed. An entry is added by
    /// ReaderExecuted or ReaderExecutedAsync and removed by the matching DataReaderDisposing, so
    /// both sides must carry the same CommandId.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CommandExecutedEventData> _events = [];

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="logger">The logger to use.</param>
    public LongCommandInterceptor(ILogger<LongCommandInterceptor>? logger = null)
    {
        _logger = logger;
    }

    /// <inheritdoc/>
    public override DbDataReader ReaderExecuted(
        DbCommand command,
        CommandExecutedEventData eventData,
        DbDataReader result)
    {
        // Nothing is logged here, because the reader has only just been returned and reading time
        // is still unknown; TryAdd keeps the first event if the id is already present.
        _events.TryAdd(eventData.CommandId, eventData);
        return base.ReaderExecuted(command, eventData, result);
    }

    /// <inheritdoc/>
    public override ValueTask<DbDataReader> ReaderExecutedAsync(
        DbCommand command,
        CommandExecutedEventData eventData,
        DbDataReader result,
        CancellationToken cancellationToken = default)
    {
        _events.TryAdd(eventData.CommandId, eventData);
        return base.ReaderExecutedAsync(command, eventData, result, cancellationToken);
    }

    /// <inheritdoc/>
    public override object? ScalarExecuted(
        DbCommand command,
        CommandExecutedEventData eventData,
        object? result)
    {
        LogExecutedCommand(command, eventData);
        return base.ScalarExecuted(command, eventData, result);
    }

    /// <inheritdoc/>
    public override ValueTask<object?> ScalarExecutedAsync(
        DbCommand command,
        CommandExecutedEventData eventData,
        object? result,
        CancellationToken cancellationToken = default)
    {
        LogExecutedCommand(command, eventData);
        return base.ScalarExecutedAsync(command, eventData, result, cancellationToken);
    }

    /// <inheritdoc/>
    public override int NonQueryExecuted(
        DbCommand command,
        CommandExecutedEventData eventData,
        int result)
    {
        LogExecutedCommand(command, eventData);
        return base.NonQueryExecuted(command, eventData, result);
    }

    /// <inheritdoc/>
    public override ValueTask<int> NonQueryExecutedAsync(
        DbCommand command,
        CommandExecutedEventData eventData,
        int result,
        CancellationToken cancellationToken = default)
    {
        LogExecutedCommand(command, eventData);
        return base.NonQueryExecutedAsync(command, eventData, result, cancellationToken);
    }

    /// <inheritdoc/>
    public override InterceptionResult DataReaderDisposing(
        DbCommand command,
        DataReaderDisposingEventData eventData,
        InterceptionResult result)
    {
        LogDisposingReader(command, eventData);
        return base.DataReaderDisposing(command, eventData, result);
    }

    private void LogExecutedCommand(DbCommand command, CommandExecutedEventData eventData)
    {
        // The comparison is strict: exactly 2000ms is not reported, while 2000.4ms is, and it is
        // logged as 2000 because the cast truncates.
        if (eventData.Duration.TotalMilliseconds > MaxDuration)
        {
            _logger?.LogWarning(
                CommandTooLongMessage,
                (int)eventData.Duration.TotalMilliseconds,
                command.CommandText);
        }
    }

    private void LogDisposingReader(DbCommand command, DataReaderDisposingEventData eventData)
    {
        // Removing the entry both fetches the execution time and clears this command from the map.
        // Example: 1500ms of execution plus 700ms of reading gives 2200ms, which is logged with
        // the parts 1500 and 700, even though neither part alone passed the limit.
        if (_events.TryRemove(eventData.CommandId, out var commandExecutedEventData))
        {
            var duration = commandExecutedEventData.Duration + eventData.Duration;
            if (duration.TotalMilliseconds > MaxDuration)
            {
                _logger?.LogWarning(
                    CommandAndReadingTooLongMessage,
                    (int)duration.TotalMilliseconds,
                    (int)commandExecutedEventData.Duration.TotalMilliseconds,
                    (int)eventData.Duration.TotalMilliseconds,
                    command.CommandText);
            }
        }
        else
        {
            // No stored execution exists for this command id, so only the reading time is judged.
            if (eventData.Duration.TotalMilliseconds > MaxDuration)
            {
                _logger?.LogWarning(
                    ReadingTooLongMessage,
                    (int)eventData.Duration.TotalMilliseconds,
                    command.CommandText);
            }
        }
    }

    /// <summary>
    /// Placeholders are filled in the order of the arguments passed to LogWarning, not by name.
    /// </summary>
    private const string CommandTooLongMessage = "Long command execution ({CommandDuration}ms)\n{CommandText}";
    private const string CommandAndReadingTooLongMessage = "Long full duration ({FullDuration}ms) of command execution ({CommandDuration}ms) and DbDataReader usage ({ReadDuration}ms)\n{CommandText}";
    private const string ReadingTooLongMessage = "Long DbDataReader usage ({ReadDuration}ms)\n{CommandText}";
}
