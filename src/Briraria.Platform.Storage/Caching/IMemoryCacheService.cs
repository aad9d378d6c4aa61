/*
 * Memory cache for a data context type. It returns a whole table of keyed entities or, through an
 * obsolete method, the results of a query cached under an id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LinqKit;

namespace Briraria.Platform.Storage.Caching;

public interface IMemoryCacheService<out T> where T : IDbContext
{
    Task<IEnumerable<ET>> GetOrCreateTableAsync<ET>(CancellationToken cancellationToken = default)
        where ET : class, IKeyedEntity;
    
    /// <summary>
    /// linkedTypes is a params array, so callers may pass none.
    /// </summary>
    [Obsolete("Данный метод больше не должен использоваться. Для более сложного кеширования используются CachingServices.")]
    Task<IEnumerable<ET>> GetOrCreateQueryAsync<ET>(string queryId, IQueryable<ET> queryFunc, CancellationToken cancellationToken = default, params Type[] linkedTypes) where ET : class, IKeyedEntity;
}
