/*
 * Writes executed SQL commands to a dedicated log category together with their parameter values
 * and results. Scalar and non-query commands are logged right after execution with their single
 * result. Readers from raw SQL, LINQ and FromSql queries are wrapped so that each row read is
 * copied; the copies are logged as CSV in batches of 1000 rows, plus a final entry when the reader
 * is closed or disposed. Whether anything is logged depends on the logger level and on a filter
 * decision cached per log context and rule set.
 */
namespace Briraria.Platform.Storage.EntityFrameworkCore.Interceptors;

using System.Collections;
using System.Data.Common;
using System.Text;
using System.Threading.Tasks;
using Briraria.Platform.Logging;
using Briraria.Platform.Logging.Internal;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Storage.Internal;
using Microsoft.Extensions.Logging;
using Briraria.Platform.Storage.EntityFrameworkCore.Internal;
using Briraria.Platform.Storage.Utilities;

/// <summary>
/// A command interceptor class that logs sensitive data in unencrypted form.
/// </summary>
public partial class SensitiveLogCommandInterceptor : DbCommandInterceptor
{
    /// <summary>
    /// Used both as the logger category and as the Source that filter rules are matched against.
    /// </summary>
    private static readonly string _logSource = "Sensitive.Briraria.Platform.Storage.Database.Command";
    private const LogLevel _logLevel = LogLevel.Information;
    private const int _logBatchSize = 1000;
    private const int _maxBytesLogSize = 10;
    private const int _maxStringLogSize = 2000;
    private readonly ILogger? _logger;
    /// <summary>
    /// Single-entry cache of the last filter decision, keyed by the identity of the log context and
    /// the rule list; a new object for either forces a fresh evaluation.
    /// </summary>
    private (LogContextProperties, IReadOnlyList<LogFilterRule>)? _cachedKey;
    private bool _cachedEnabled;
    /// <summary>
    /// Only readers from these sources are wrapped for row capture; readers from any other source
    /// are logged once, without results, at execution.
    /// </summary>
    private static readonly HashSet<CommandSource> _readerCommandSources =
    [
        CommandSource.ExecuteSqlRaw,
        CommandSource.LinqQuery,
        CommandSource.FromSqlQuery
    ];

    /// <summary>
    /// Placeholders are matched to arguments by position, so the argument order in
    /// LogExecutedCommand and LogDbDataReaderResults must follow these templates.
    /// </summary>
    private const string _logScalarTemplate = """
        Executed DbCommand ({elapsed}ms) [Parameters=[{parameters}], Results=[{results}], CommandType='{commandType}', CommandTimeout='{commandTimeout}']{newLine}{commandText}
        """;
    private const string _logTemplate = """
        Executing DbCommand ({elapsed}ms) [Parameters=[{parameters}], CommandType='{commandType}', CommandTimeout='{commandTimeout}', TotalReadCount={totalReadCount}, LoggingRowCount={loggingRowCount}]{newLine}{commandText}{newLine}{results}
        """;

    /// <summary>
    /// Returns a new instance of <see cref="SensitiveLogCommandInterceptor" /> using a logger created by the given factory.
    /// </summary>
    public SensitiveLogCommandInterceptor(ILoggerFactory? loggerFactory = null)
    {
        _logger = loggerFactory?.CreateLogger(_logSource);
    }

    /// <inheritdoc/>
    public override DbDataReader ReaderExecuted(
        DbCommand command,
        CommandExecutedEventData eventData,
        DbDataReader result)
    {
        // When logging is disabled the reader is returned unwrapped, so no rows are copied.
        if (IsLogLevelEnabled(LogLevel.Information))
        {
            if (_readerCommandSources.Contains(eventData.CommandSource))
            {
                // The wrapper keeps the command and event data because it builds its log entries
                // later, when batches are flushed.
                return new LoggingDbDataReader(base.ReaderExecuted(command, eventData, result), this)
                {
                    Command = command,
                    EventData = eventData
                };
            }
            LogExecutedCommand(command, eventData);
        }

        return base.ReaderExecuted(command, eventData, result);
    }

    /// <inheritdoc/>
    public override async ValueTask<DbDataReader> ReaderExecutedAsync(
        DbCommand command,
        CommandExecutedEventData eventData,
        DbDataReader result,
        CancellationToken cancellationToken = default)
    {
        if (IsLogLevelEnabled(LogLevel.Information))
        {
            if (_readerCommandSources.Contains(eventData.CommandSource))
            {
                return new LoggingDbDataReader(await base.ReaderExecutedAsync(command, eventData, result, cancellationToken), this)
                {
                    Command = command,
                    EventData = eventData
                };
            }
            LogExecutedCommand(command, eventData);
        }

        return await base.ReaderExecutedAsync(command, eventData, result, cancellationToken);
    }

    /// <inheritdoc/>
    public override object? ScalarExecuted(
        DbCommand command,
        CommandExecutedEventData eventData,
        object? result)
    {
        LogExecutedCommand(command, eventData, result);
        return base.ScalarExecuted(command, eventData, result);
    }

    /// <inheritdoc/>
    public override ValueTask<object?> ScalarExecutedAsync(
        DbCommand command,
        CommandExecutedEventData eventData,
        object? result,
        CancellationToken cancellationToken = default)
    {
        LogExecutedCommand(command, eventData, result);
        return base.ScalarExecutedAsync(command, eventData, result, cancellationToken);
    }

    /// <inheritdoc/>
    public override int NonQueryExecuted(
        DbCommand command,
        CommandExecutedEventData eventData,
        int result)
    {
        // For non-query calls the result is the affected row count, which appears in the Results
        // field.
        LogExecutedCommand(command, eventData, result);
        return base.NonQueryExecuted(command, eventData, result);
    }

    /// <inheritdoc/>
    public override ValueTask<int> NonQueryExecutedAsync(
        DbCommand command,
        CommandExecutedEventData eventData,
        int result,
        CancellationToken cancellationToken = default)
    {
        LogExecutedCommand(command, eventData, result);

        return base.NonQueryExecutedAsync(command, eventData, result, cancellationToken);
    }

    void LogExecutedCommand(DbCommand command, CommandExecutedEventData eventData, object? result = null)
    {
        // The check is repeated here because the scalar and non-query paths call this method
        // without checking first.
        if (!IsLogLevelEnabled(LogLevel.Information)) return;

        _logger?.Log(LogLevel.Information, _logScalarTemplate,
            (long)eventData.Duration.TotalMilliseconds,
            command.Parameters.FormatParameters(logParameterValues: true),
            result != null ? result.ToString() : null,
            command.CommandType,
            command.CommandTimeout,
            Environment.NewLine,
            command.CommandText);
    }

    void LogDbDataReaderResults(LoggingDbDataReader loggingDataReader)
    {
        var command = loggingDataReader.Command;
        var eventData = loggingDataReader.EventData;

        var resultsStringBuilder = BuildValuesStringBuilder(loggingDataReader);

        // Elapsed is the execution time plus the time since the wrapper was created, so it grows
        // with each batch. With 40ms of execution and a batch flushed 300ms after wrapping, 340 is
        // logged. TotalCount covers the whole reader, while the row count covers only this batch.
        _logger?.Log(LogLevel.Information, _logTemplate,
            (long)(eventData.Duration.TotalMilliseconds + (DateTime.Now - loggingDataReader.ReadingStart).TotalMilliseconds),
            command.Parameters.FormatParameters(logParameterValues: true),
            command.CommandType,
            command.CommandTimeout,
            loggingDataReader.TotalCount,
            loggingDataReader.CapturedRows.Count,
            Environment.NewLine,
            command.CommandText,
            Environment.NewLine,
            resultsStringBuilder
        );
    }

    private static StringBuilder BuildValuesStringBuilder(LoggingDbDataReader loggingDataReader)
    {
        using StringWriter buffer = new();
        using (var csv = new CsvWriter(buffer, false))
        {
            // With no captured rows the result is empty, with not even a header line; otherwise
            // the column names come first, then one line per row.
            if (loggingDataReader.CapturedRows.Count != 0)
            {
                csv.WriteLine(loggingDataReader.Columns);
                foreach (var row in loggingDataReader.CapturedRows)
                {
                    foreach (var value in row)
                    {
                        csv.WriteValue(ToLogString(value));
                    }
                    csv.NextLine();
                }
            }
        }

        return buffer.GetStringBuilder();
    }

    private bool IsLogLevelEnabled(LogLevel level)
    {
        // The logger's own level is checked first, so the filter evaluation and the cache are
        // skipped when that level is off.
        if (_logger == null || !_logger.IsEnabled(level)) return false;

        var context = LogContext.Current;
        var rules = LogFilterSettings.FilterRules;

        // References are compared, so an equal but newly created context or rule list still counts
        // as a change.
        if (_cachedKey.HasValue &&
            ReferenceEquals(_cachedKey.Value.Item1, context) &&
            ReferenceEquals(_cachedKey.Value.Item2, rules))
        {
            return _cachedEnabled;
        }

        _cachedKey = (context, rules);
        string userId = LogContext.Current.UserId ?? string.Empty;
        string operation = context.Operation ?? string.Empty;
        string clientTrace = context.ClientTraceFunction ?? string.Empty;
        // The decision is stored for later calls made with the same context and rules.
        _cachedEnabled = LogHelper.IsLogLevelEnabled(new LogLevelEnabledProperties
        {
            UserId = userId,
            Operation = operation,
            ClientTraceFunction = clientTrace,
            Source = _logSource
        }, level);

        return _cachedEnabled;
    }

    /// <summary>
    /// Wraps a reader, copies each row read into memory and hands batches to the interceptor for
    /// logging; it holds at most 1000 rows before flushing.
    /// </summary>
    class LoggingDbDataReader : BaseDbDataReaderWrapper
    {
        public required DbCommand Command { get; init; }
        public required CommandExecutedEventData EventData { get; init; }
        /// <summary>
        /// Taken when the wrapper is constructed, right after execution, and used as the start of
        /// reading time for every batch.
        /// </summary>
        public DateTime ReadingStart { get; } = DateTime.Now;
        public IReadOnlyList<object?[]> CapturedRows => _capturedRows;
        public string[] Columns { get; private set; } = [];
        public int TotalCount { get; private set; } = 0;
        /// <summary>
        /// Counts Read or ReadAsync calls in progress, so that a row is captured only by the
        /// outermost call if the base reader calls back into these overrides.
        /// </summary>
        private int _readDepth;
        /// <summary>
        /// Becomes nonzero once any entry has been logged. This lets closing log one entry for a
        /// reader with no rows, without adding an empty entry after a full batch.
        /// </summary>
        private int _logCount;
        private readonly List<object?[]> _capturedRows = [];
        private readonly SensitiveLogCommandInterceptor _interceptor;

        public LoggingDbDataReader(DbDataReader reader, SensitiveLogCommandInterceptor interceptor) : base(reader)
        {
            _interceptor = interceptor;
        }

        /// <summary>
        /// Routes foreach enumeration through this wrapper's Read, so enumerated rows are captured
        /// too.
        /// </summary>
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
        public override void Close()
        {
            try
            {
                // Logs when nothing has been logged yet or when rows remain. Example: 2500 rows
                // give entries at 1000 and 2000 and a last one here with 500; exactly 1000 rows
                // give one entry and none here; a later close or dispose finds no rows and logs
                // nothing.
                if (_logCount == 0 || _capturedRows.Count != 0)
                {
                    _logCount++;
                    FlushLog();
                }
            }
            finally
            {
                // The finally block closes the underlying reader even if logging throws.
                base.Close();
            }
        }
        public override async Task CloseAsync()
        {
            try
            {
                if (_logCount == 0 || _capturedRows.Count != 0)
                {
                    _logCount++;
                    FlushLog();
                }
            }
            finally
            {
                await base.CloseAsync();
            }
        }
        public override async ValueTask DisposeAsync()
        {
            try
            {
                if (_logCount == 0 || _capturedRows.Count != 0)
                {
                    _logCount++;
                    FlushLog();
                }
            }
            finally
            {
                await base.DisposeAsync();
            }
        }
        public override bool Read()
        {
            _readDepth++;
            bool result = base.Read();
            // A false result means there are no more rows and is not counted; only rows actually
            // returned increase TotalCount.
            if (_readDepth == 1 && result)
            {
                TotalCount++;
                CaptureRow();
            }
            _readDepth--;
            return result;
        }
        public override async Task<bool> ReadAsync(CancellationToken cancellationToken)
        {
            _readDepth++;
            bool result = await base.ReadAsync(cancellationToken);
            if (_readDepth == 1 && result)
            {
                TotalCount++;
                CaptureRow();
            }
            _readDepth--;
            return result;
        }
        private void CaptureRow()
        {
            var fieldCount = FieldCount;
            // Column names are read once, from the first captured row, and reused as the header
            // for every batch.
            if (Columns.Length == 0)
            {
                Columns = new string[fieldCount];
                for (int i = 0; i < fieldCount; i++)
                {
                    Columns[i] = GetName(i);
                }
            }
            object?[] rowValues = new object[fieldCount];
            for (int i = 0; i < fieldCount; i++)
            {
                rowValues[i] = GetValue(i);
            }
            _capturedRows.Add(rowValues);
            // At 1000 rows the batch is logged and cleared, which bounds the memory held per
            // reader.
            if (_capturedRows.Count >= _logBatchSize)
            {
                FlushLog();
            }
        }
        private void FlushLog()
        {
            // Clearing after logging starts the next batch empty, while TotalCount and Columns are
            // kept.
            _logCount++;
            _interceptor.LogDbDataReaderResults(this);
            _capturedRows.Clear();
        }
    }
}
