/*
 * Builds mutation and per-entity query contexts asynchronously for a user id; the user data is
 * optional and defaults to null.
 */
namespace Briraria.Platform.Storage.Middleware;

public interface IMiddlewareContextFactory
{
    Task<MutationContext> CreateMutationContextAsync(string userId, IDictionary<string, object> userData = null, CancellationToken cancellationToken = default);
    Task<QueryContext<TEntity>> CreateQueryContextAsync<TEntity>(string userId, IDictionary<string, object> userData = null, CancellationToken cancellationToken = default);
}
