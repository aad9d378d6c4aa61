/*
 * Wraps a SQL Server table-valued parameter in a DbParameter whose rows come from a pooled
 * DataTable. The constructor takes a table from a static pool shared by every instance with the
 * same T, copies each record into it and builds the inner SqlParameter. Every DbParameter member
 * then forwards to that SqlParameter. Dispose hands the table back to the pool, so the table must
 * not be used after the parameter is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.ObjectPool;

namespace Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.TvpOperations;

public class SqlServerTableValuedParameter<T> : DbParameter, IDisposable where T : class, IKeyRecord
{
    /// <summary>
    /// Supplies the pool's tables; there is one policy and one pool per closed type T, because
    /// static fields of a generic class exist once per T.
    /// </summary>
    private static readonly SqlServerPooledDataTablePolicy<T> Policy = new();
    private static readonly ObjectPool<DataTable> Pool;
    private readonly DataTable _table;
    bool _disposed;

    static SqlServerTableValuedParameter()
    {
        // The pool type is loaded by name, and because throwOnError is true, Type.GetType throws
        // if the type cannot be found.
        var type = Type.GetType("Microsoft.Extensions.ObjectPool.DisposableObjectPool`1, Microsoft.Extensions.ObjectPool", true)
            .MakeGenericType(typeof(DataTable));

        // Constructed with the policy and a maximum of 32 retained tables.
        Pool = (ObjectPool<DataTable>)Activator.CreateInstance(type, Policy, 32)!;
    }

    public SqlServerTableValuedParameter(IEnumerable<T> enumerable, string name)
    {
        _table = Pool.Get();
        _table.BeginLoadData();
        
        foreach (var item in enumerable)
        {
            var dataRow = _table.NewRow();
            // Column i is filled from the record's i-th value, so a record with Length 3 fills
            // columns 0, 1 and 2; an empty sequence leaves a table with no rows.
            for (var i = 0; i < item.Length; i++)
            {
                dataRow.SetField(i, item.GetValue(i));
            }
            _table.Rows.Add(dataRow);
        }

        var tvpName = $"dbo.{typeof(T).GetTvpArrayTypeName()}";
        Parameter = new SqlParameter()
        {
            ParameterName = name,
            Value = _table,
            TypeName = tvpName,
            SqlDbType = SqlDbType.Structured,
            Direction = ParameterDirection.Input,
        };
    }

    public SqlParameter Parameter { get; }
    
    public void Dispose()
    {
        // The flag keeps a second Dispose from returning the same table to the pool twice.
        if (!_disposed)
        {
            Pool.Return(_table);
            _disposed = true;
        }
    }

    /// <inheritdoc />
    public override DbType DbType
    {
        get => Parameter.DbType;
        set => Parameter.DbType = value;
    }

    /// <inheritdoc />
    public override ParameterDirection Direction
    {
        get => Parameter.Direction;
        set => Parameter.Direction = value;
    }

    /// <inheritdoc />
    public override bool IsNullable
    {
        get => Parameter.IsNullable;
        set => Parameter.IsNullable = value;
    }

    /// <inheritdoc />
    public override string ParameterName
    {
        get => Parameter.ParameterName;
        set => Parameter.ParameterName = value;
    }

    /// <inheritdoc />
    public override string SourceColumn
    {
        get => Parameter.SourceColumn;
        set => Parameter.SourceColumn = value;
    }

    /// <inheritdoc />
    public override object Value
    {
        get => Parameter.Value;
        set => Parameter.Value = value;
    }

    /// <inheritdoc />
    public override bool SourceColumnNullMapping
    {
        get => Parameter.SourceColumnNullMapping;
        set => Parameter.SourceColumnNullMapping = value;
    }

    /// <inheritdoc />
    public override int Size
    {
        get => Parameter.Size;
        set => Parameter.Size = value;
    }

    /// <inheritdoc />
    public override void ResetDbType() => Parameter.ResetDbType();
}
