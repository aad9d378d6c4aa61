/*
 * Cache service for IDbContext that caches nothing. Both lookups return an already completed task
 * whose result is null, so nothing is read from or stored in a memory cache.
 */
using Microsoft.Extensions.Caching.Memory;
using System.Linq.Expressions;

namespace Briraria.Platform.Storage.Caching;

public class BaseMemoryCacheService : IMemoryCacheService<IDbContext>
{
    /// <inheritdoc />
    public Task<IEnumerable<ET>> GetOrCreateTableAsync<ET>(CancellationToken cancellationToken = default)
        where ET : class, IKeyedEntity => Task.FromResult<IEnumerable<ET>>(null!);

    /// <inheritdoc />
    public Task<IEnumerable<ET>> GetOrCreateQueryAsync<ET>(string queryId, IQueryable<ET> queryFunc, CancellationToken cancellationToken = default, params Type[] linkedTypes)
        where ET : class, IKeyedEntity => Task.FromResult<IEnumerable<ET>>(null!);
}
