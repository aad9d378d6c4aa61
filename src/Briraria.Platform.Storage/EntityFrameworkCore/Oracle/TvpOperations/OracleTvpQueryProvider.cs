/*
 * Turns an in-memory list of key records into an EF Core query. The injected factory wraps the
 * list in one parameter, and raw SQL selects from it with Oracle's TABLE(...) so it can be
 * composed and joined like an entity set.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.TvpOperations
{
    public class OracleTvpQueryProvider : ITvpQueryProvider
    {
        private readonly DbContext _context;
        private readonly ITvpParameterFactory _factory;

        public OracleTvpQueryProvider(
            ICurrentDbContext context,
            ITvpParameterFactory factory)
        {
            _context = context.Context;
            _factory = factory;
        }

        public IQueryable<T> CreateQuery<T>(IEnumerable<T> enumerable, string name = null) where T : class, IKeyRecord
        {
            // A missing, empty or whitespace name falls back to the name derived from the record
            // type.
            if (string.IsNullOrWhiteSpace(name))
                name = typeof(T).GetParameterName();

            var parameter = _factory.Create(enumerable, name);

            // The doubled braces make the interpolated string a literal "{0}", which FromSqlRaw
            // binds to the parameter. T must be an entity type of this context's model for Set<T>
            // to work.
            return _context.Set<T>().FromSqlRaw($"SELECT * FROM TABLE ({{0}})",
                parameter);
        }
    }
}
