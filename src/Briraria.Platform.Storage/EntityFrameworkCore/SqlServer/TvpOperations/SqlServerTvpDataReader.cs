/*
 * Exposes a sequence of records as a forward-only DbDataReader, so SqlClient can stream them as
 * the value of a table-valued parameter. Columns are the record type's public properties whose
 * names start with "Item". Their names, types, ordinals and schema table are computed once per T
 * in the nested Data class and shared through a static cache. Values come from the current
 * record's own GetValue by ordinal, Read advances the enumerator, and after running off the end
 * the reader starts again from the first record.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;

namespace Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.TvpOperations;

public class SqlServerTvpDataReader<T> : DbDataReader where T : class, IKeyRecord
{
    /// <summary>
    /// A static field of a generic class exists once per closed T, so this dictionary only ever
    /// holds the entry for typeof(T).
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Data> Cache = new();
    private readonly Data _data;
    private readonly IEnumerable<T> _enumerable;

    private bool _closed;
    private IEnumerator<T> _enumerator;

    public SqlServerTvpDataReader(IEnumerable<T> enumerable)
    {
        if (enumerable is null)
        {
            throw new ArgumentNullException(nameof(enumerable));
        }

        _data = Cache.GetOrAdd(typeof(T), _ => new Data());
        // Sequences that are not an ICollection are copied to an array. The data can then be
        // enumerated again by HasRows and by the enumerator that Read takes after the end, without
        // re-running a lazy query.
        _enumerable = enumerable is ICollection ? enumerable : enumerable.ToArray();
        _enumerator = _enumerable.GetEnumerator();
    }

    /// <inheritdoc />
    public override object this[int ordinal] => GetValue(ordinal);

    /// <inheritdoc />
    public override object this[string name] => GetValue(GetOrdinal(name));

    /// <inheritdoc />
    public override int Depth => 1;

    /// <inheritdoc />
    public override int FieldCount => _data.Properties.Count;

    /// <inheritdoc />
    public override bool HasRows => _enumerable.Any();

    /// <inheritdoc />
    public override bool IsClosed => _closed;

    /// <inheritdoc />
    public override int RecordsAffected => throw new NotSupportedException();

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _enumerator?.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <inheritdoc />
    public override bool GetBoolean(int ordinal) => (bool)GetValue(ordinal);

    /// <inheritdoc />
    public override byte GetByte(int ordinal) => (byte)GetValue(ordinal);

    /// <inheritdoc />
    public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) =>
        throw new NotSupportedException();

    /// <inheritdoc />
    public override char GetChar(int ordinal) => (char)GetValue(ordinal);

    /// <inheritdoc />
    public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) =>
        throw new NotSupportedException();

    /// <inheritdoc />
    public override string GetDataTypeName(int ordinal) => throw new NotSupportedException();

    /// <inheritdoc />
    public override DateTime GetDateTime(int ordinal) => (DateTime)GetValue(ordinal);

    /// <inheritdoc />
    public override decimal GetDecimal(int ordinal) => (decimal)GetValue(ordinal);

    /// <inheritdoc />
    public override double GetDouble(int ordinal) => (double)GetValue(ordinal);

    /// <inheritdoc />
    public override IEnumerator GetEnumerator() => _enumerator;

    /// <inheritdoc />
    public override Type GetFieldType(int ordinal) =>
        Nullable.GetUnderlyingType(_data.Properties[ordinal].PropertyType) ?? _data.Properties[ordinal].PropertyType;

    /// <inheritdoc />
    public override float GetFloat(int ordinal) => (float)GetValue(ordinal);

    /// <inheritdoc />
    public override Guid GetGuid(int ordinal) => (Guid)GetValue(ordinal);

    /// <inheritdoc />
    public override short GetInt16(int ordinal) => (short)GetValue(ordinal);

    /// <inheritdoc />
    public override int GetInt32(int ordinal) => (int)GetValue(ordinal);

    /// <inheritdoc />
    public override long GetInt64(int ordinal) => (long)GetValue(ordinal);

    /// <inheritdoc />
    public override string GetName(int ordinal) =>
        _data.OrdinalToPropertyName.TryGetValue(ordinal, out var value) ? value : null;

    /// <inheritdoc />
    public override int GetOrdinal(string name) => _data.PropertyNameToOrdinal.TryGetValue(name, out var value) ? value : -1;

    /// <inheritdoc />
    public override string GetString(int ordinal) => (string)GetValue(ordinal);


    /// <inheritdoc />
    public override object GetValue(int ordinal) => _enumerator.Current.GetValue(ordinal);

    /// <inheritdoc />
    public override int GetValues(object[] values)
    {
        // Copies only as many values as both the buffer and the record hold: a buffer of 5 with 3
        // fields gets 3 values and the method returns 3. Null values are stored as DBNull.Value.
        var count = Math.Min(values.Length, FieldCount);
        for (var i = 0; i < count; i++)
        {
            values[i] = IsDBNull(i) ? DBNull.Value : GetValue(i);
        }

        return count;
    }

    /// <inheritdoc />
    public override bool IsDBNull(int ordinal) => GetValue(ordinal) is null or DBNull;

    /// <inheritdoc />
    public override bool NextResult() => false;

    /// <inheritdoc />
    public override bool Read()
    {
        // Read must be called before any GetValue, because GetValue reads the enumerator's current
        // record.
        var read = _enumerator.MoveNext();
        if (!read)
        {
            // At the end a fresh enumerator replaces the spent one, so the next Read starts again
            // at the first record while this call still returns false.
            _enumerator = _enumerable.GetEnumerator();
        }
        
        return read;
    }
    
    /// <inheritdoc />
    public override DataTable GetSchemaTable() => _data.SchemaTable;

    /// <summary>
    /// Name and CLR type of one column as declared on T, which may be a Nullable type.
    /// </summary>
    private record Property(string PropertyName, Type PropertyType);

    /// <inheritdoc />
    public override void Close() => _closed = true;

    /// <summary>
    /// Data
    /// </summary>
    private class Data
    {
        public readonly DataTable SchemaTable;

        public readonly IDictionary<int, string> OrdinalToPropertyName = new Dictionary<int, string>();

        public readonly List<Property> Properties = new();

        public readonly IDictionary<string, int> PropertyNameToOrdinal = new Dictionary<string, int>();

        public Data()
        {
            // Ordinals follow the order in which GetProperties returns the matching properties. A
            // record's GetValue(i) must return the value of the property at ordinal i, or names
            // and values will not line up.
            var infos = typeof(T).GetProperties().Where(p => p.Name.StartsWith("Item")).ToArray();
            for (var ordinal = 0; ordinal < infos.Length; ordinal++)
            {
                PropertyInfo? info = infos[ordinal];
                PropertyNameToOrdinal.Add(info.Name, ordinal);
                OrdinalToPropertyName.Add(ordinal, info.Name);
                Properties.Add(new Property(info.Name, info.PropertyType));
            }

            var dataTable = new DataTable();
            foreach (var property in Properties)
            {
                if (!dataTable.Columns.Contains(property.PropertyName))
                {
                    // DataTable columns cannot be typed Nullable<T>, so such properties get their
                    // underlying type and nulls are allowed instead; for example, int? becomes an
                    // Int32 column. GetFieldType unwraps types in the same way.
                    dataTable.Columns.Add(property.PropertyName, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType).AllowDBNull = true;
                }
            }

            // Reading an empty table through DataTableReader gives the standard ADO.NET schema
            // table for these columns without building it by hand.
            using var tableReader = new DataTableReader(dataTable);
            SchemaTable = tableReader.GetSchemaTable();
        }
    }
}
