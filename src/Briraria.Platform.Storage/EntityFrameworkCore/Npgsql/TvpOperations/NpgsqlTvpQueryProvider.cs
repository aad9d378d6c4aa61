/*
 * Exposes an in-memory set of key records as a queryable entity set. The records become one array
 * parameter, and the query selects the rows that unnest expands from it.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.TvpOperations
{
    public class NpgsqlTvpQueryProvider : ITvpQueryProvider
    {
        private readonly DbContext _context;
        private readonly ITvpParameterFactory _factory;

        public NpgsqlTvpQueryProvider(ICurrentDbContext context, ITvpParameterFactory factory)
        {
            _factory = factory;
            _context = context.Context;
        }

        public IQueryable<T> CreateQuery<T>(IEnumerable<T> array,
            string? name = null)
            where T : class, IKeyRecord
        {
            // A null, empty or whitespace name falls back to the name derived from T.
            if (string.IsNullOrWhiteSpace(name))
            {
                name = typeof(T).GetParameterName();
            }

            var parameter = _factory.Create(array, name);

            // The interpolated DbParameter is sent as that parameter rather than inlined into the
            // SQL. T has to be an entity type of this context for Set<T> to work.
            return _context
                .Set<T>()
                .FromSqlInterpolated($"select * from unnest({parameter})");
        }
    }
}
