/*
 * Turns an in-memory sequence of records into an EF Core query that selects from a SQL Server
 * table-valued parameter, and keeps every parameter it creates until Dispose. CreateQuery names
 * the parameter, asks the factory for it and records it for later disposal. It then returns a
 * disposable queryable over a raw SQL SELECT from that parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.TvpOperations;

public class SqlServerTableValuedParameterQueryProvider : ITvpQueryProvider, IDisposable
{
    private readonly DbContext _context;
    private readonly ITvpParameterFactory _factory;
    private readonly List<IDisposable> _disposables = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="SqlServerTableValuedParameterQueryProvider" /> class.
    /// </summary>
    public SqlServerTableValuedParameterQueryProvider(ICurrentDbContext context, ITvpParameterFactory factory)
    {
        _factory = factory;
        _context = context.Context;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        foreach (var disposable in _disposables)
        {
            disposable.Dispose();
        }

        // Clearing makes a second Dispose do nothing, and a parameter already disposed through its
        // queryable ignores the repeat call.
        _disposables.Clear();
    }

    /// <inheritdoc />
    public IQueryable<T> CreateQuery<T>(IEnumerable<T> enumerable, string name = null) where T : class, IKeyRecord
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            name = typeof(T).GetParameterName();
        }

        // The cast requires a factory that produces SqlServerTableValuedParameter<T>; with any
        // other factory this line throws InvalidCastException.
        var parameter = (SqlServerTableValuedParameter<T>)_factory.Create(enumerable, name);
        _disposables.Add(parameter);
        return new SqlServerTableValuedParameterQueryable<T>(
            _context.Set<T>().FromSqlInterpolated($"SELECT * FROM {parameter.Parameter}"),
            parameter);
    }
}
