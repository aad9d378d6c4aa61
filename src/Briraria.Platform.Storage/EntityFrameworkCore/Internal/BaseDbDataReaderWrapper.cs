/*
 * Wraps a DbDataReader and passes every property, getter, read, close and dispose call straight to
 * it, so a derived reader can override just the members it needs to observe while the rest keep
 * the inner reader's behaviour. All state lives in the single wrapped Reader: position, current
 * row, schema and closed status come from it, and disposing the wrapper disposes it.
 */
using System.Collections;
using System.Data;
using System.Data.Common;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Internal;

/// <summary>
/// A data reader that forwards every member to the reader it wraps; derived readers override what they watch.
/// </summary>
public abstract class BaseDbDataReaderWrapper(DbDataReader reader) : DbDataReader
{
    /// <summary>
    /// The wrapped reader, owned by this wrapper, since both disposal paths dispose it. Derived
    /// readers call it to reach the real data.
    /// </summary>
    protected DbDataReader Reader { get; } = reader;

    /// <summary>
    /// Both indexers return the inner reader's value unchanged, including DBNull.Value for null
    /// columns.
    /// </summary>
    public override object this[int ordinal] => Reader[ordinal];
    public override object this[string name] => Reader[name];
    public override int Depth => Reader.Depth;
    public override int FieldCount => Reader.FieldCount;
    public override bool HasRows => Reader.HasRows;
    public override bool IsClosed => Reader.IsClosed;
    public override int RecordsAffected => Reader.RecordsAffected;
    public override int VisibleFieldCount => Reader.VisibleFieldCount;

    public override bool GetBoolean(int ordinal) => Reader.GetBoolean(ordinal);
    public override byte GetByte(int ordinal) => Reader.GetByte(ordinal);
    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) =>
        Reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
    public override char GetChar(int ordinal) => Reader.GetChar(ordinal);
    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) =>
        Reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
    public override string GetDataTypeName(int ordinal) => Reader.GetDataTypeName(ordinal);
    public override DateTime GetDateTime(int ordinal) => Reader.GetDateTime(ordinal);
    public override decimal GetDecimal(int ordinal) => Reader.GetDecimal(ordinal);
    public override double GetDouble(int ordinal) => Reader.GetDouble(ordinal);
    public override Type GetFieldType(int ordinal) => Reader.GetFieldType(ordinal);
    public override float GetFloat(int ordinal) => Reader.GetFloat(ordinal);
    public override Guid GetGuid(int ordinal) => Reader.GetGuid(ordinal);
    public override short GetInt16(int ordinal) => Reader.GetInt16(ordinal);
    public override int GetInt32(int ordinal) => Reader.GetInt32(ordinal);
    public override long GetInt64(int ordinal) => Reader.GetInt64(ordinal);
    public override string GetName(int ordinal) => Reader.GetName(ordinal);
    public override int GetOrdinal(string name) => Reader.GetOrdinal(name);
    public override string GetString(int ordinal) => Reader.GetString(ordinal);
    public override object GetValue(int ordinal) => Reader.GetValue(ordinal);
    public override int GetValues(object[] values) => Reader.GetValues(values);
    public override bool IsDBNull(int ordinal) => Reader.IsDBNull(ordinal);
    /// <summary>
    /// Overriding the generic getter keeps the inner provider's own typed conversion instead of the
    /// base class's default path.
    /// </summary>
    public override T GetFieldValue<T>(int ordinal) => Reader.GetFieldValue<T>(ordinal);
    /// <summary>
    /// The async forms are forwarded too, so a provider with true asynchronous I/O keeps it rather
    /// than getting a synchronous fallback.
    /// </summary>
    public override Task<T> GetFieldValueAsync<T>(int ordinal, CancellationToken cancellationToken) =>
        Reader.GetFieldValueAsync<T>(ordinal, cancellationToken);
    public override Task<bool> IsDBNullAsync(int ordinal, CancellationToken cancellationToken) =>
        Reader.IsDBNullAsync(ordinal, cancellationToken);
    public override Stream GetStream(int ordinal) => Reader.GetStream(ordinal);
    public override TextReader GetTextReader(int ordinal) => Reader.GetTextReader(ordinal);
    public override DataTable? GetSchemaTable() => Reader.GetSchemaTable();
    public override Type GetProviderSpecificFieldType(int ordinal) => Reader.GetProviderSpecificFieldType(ordinal);
    public override object GetProviderSpecificValue(int ordinal) => Reader.GetProviderSpecificValue(ordinal);
    public override int GetProviderSpecificValues(object[] values) => Reader.GetProviderSpecificValues(values);

    /// <summary>
    /// Moving to the next result set or row happens only in the inner reader; a derived reader that
    /// counts or inspects rows overrides these.
    /// </summary>
    public override bool NextResult() => Reader.NextResult();
    public override Task<bool> NextResultAsync(CancellationToken cancellationToken) => Reader.NextResultAsync(cancellationToken);
    public override bool Read() => Reader.Read();
    public override Task<bool> ReadAsync(CancellationToken cancellationToken) => Reader.ReadAsync(cancellationToken);
    /// <summary>
    /// Enumerates the inner reader's records directly.
    /// </summary>
    public override IEnumerator GetEnumerator() => ((IEnumerable)Reader).GetEnumerator();

    /// <summary>
    /// Closing closes the inner reader, which is what IsClosed then reports.
    /// </summary>
    public override void Close() => Reader.Close();
    public override Task CloseAsync() => Reader.CloseAsync();

    protected override void Dispose(bool disposing)
    {
        // The inner reader is disposed only on an explicit Dispose call, not from a finalizer.
        if (disposing) Reader.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Async disposal hands straight to the inner reader's DisposeAsync without passing through
    /// Dispose(bool).
    /// </summary>
    public override ValueTask DisposeAsync() => Reader.DisposeAsync();
}
