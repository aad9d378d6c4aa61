/*
 * Default factory that builds mutation and query contexts from a plain user id, with no database
 * context and no cache attached. Its methods are virtual so subclasses can supply them.
 */
using System.Security.Claims;

namespace Briraria.Platform.Storage.Middleware;

public class MiddlewareContextFactory : IMiddlewareContextFactory
{
    public virtual Task<MutationContext> CreateMutationContextAsync(string userId, System.Collections.Generic.IDictionary<string, object> userData = default, CancellationToken cancellationToken = default)
    {
        return Task.FromResult<MutationContext>(new MutationContext(user: User(userId), userData: userData, db: null, cancellationToken));
    }

    public virtual Task<QueryContext<TEntity>> CreateQueryContextAsync<TEntity>(string userId, System.Collections.Generic.IDictionary<string, object> userData = default, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new QueryContext<TEntity>(user: User(userId), cache: null, userData: userData, db: null, cancellationToken));
    }

    /// <summary>
    /// A null id gives a null principal; otherwise one name-identifier claim with an authentication
    /// type set, which makes the identity authenticated.
    /// </summary>
    private static ClaimsPrincipal? User(string userId) =>
        userId == null ? null : new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, userId)], nameof(MiddlewareContextFactory)));
}
