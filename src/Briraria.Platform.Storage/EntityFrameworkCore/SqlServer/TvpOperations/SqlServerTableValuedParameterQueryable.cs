/*
 * Wraps a queryable so it can also be disposed. Every IQueryable member forwards to the wrapped
 * query, and Dispose forwards to the object handed in, such as the table-valued parameter behind
 * the query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;

namespace Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.TvpOperations;

public class SqlServerTableValuedParameterQueryable<T> : IQueryable<T>, IDisposable where T : class, IKeyRecord
{
    private readonly IDisposable _disposable;
    /// <summary>
    /// Expression and Provider belong to the wrapped query, so LINQ operators applied to this
    /// object build plain queries from the wrapped provider. The result of such an operator is no
    /// longer this wrapper and cannot dispose the parameter.
    /// </summary>
    private readonly IQueryable<T> _queryable;

    /// <summary>
    /// Initializes a new instance of the <see cref="SqlServerTableValuedParameterQueryable{T}"/> class.
    /// </summary>
    public SqlServerTableValuedParameterQueryable(IQueryable<T> queryable, IDisposable disposable)
    {
        _queryable = queryable;
        _disposable = disposable;
    }
    
    /// <inheritdoc />
    public void Dispose() => _disposable.Dispose();

    /// <inheritdoc />
    public IEnumerator<T> GetEnumerator() => _queryable.GetEnumerator();

    /// <inheritdoc />
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    
    /// <inheritdoc />
    public Type ElementType => _queryable.ElementType;

    /// <inheritdoc />
    public Expression Expression => _queryable.Expression;

    /// <inheritdoc />
    public IQueryProvider Provider => _queryable.Provider;
}
