/*
 * Turns an in-memory sequence of records into an EF Core query over a raw SQL SELECT from a
 * table-valued parameter made by whichever ITvpParameterFactory is injected. Unlike the pooled
 * variant, it keeps no parameters and returns the plain queryable, so nothing is disposed here.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.TvpOperations;

public class SqlServerTvpQueryProvider : ITvpQueryProvider
{
    private readonly DbContext _context;
    private readonly ITvpParameterFactory _factory;

    /// <summary>
    /// Initializes a new instance of the <see cref="SqlServerTvpQueryProvider" /> class.
    /// </summary>
    public SqlServerTvpQueryProvider(ICurrentDbContext context, ITvpParameterFactory factory)
    {
        _factory = factory;
        _context = context.Context;
    }

    /// <inheritdoc />
    public IQueryable<T> CreateQuery<T>(IEnumerable<T> enumerable, string name = null) where T : class, IKeyRecord
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            name = typeof(T).GetParameterName();
        }

        var parameter = _factory.Create(enumerable, name);
        // EF Core passes an interpolated DbParameter to the command as that parameter, rather than
        // wrapping it again as a value.
        return _context.Set<T>().FromSqlInterpolated($"SELECT * FROM {parameter}");
    }
}
