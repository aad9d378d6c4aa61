/*
 * Convenience overloads on IMiddlewareContextFactory. The ClaimsPrincipal overloads reduce the
 * principal to a user id and call the id-based factory methods. The Type overload picks the
 * generic CreateQueryContextAsync<TEntity> at runtime through reflection.
 */
using System.Linq;
using System.Reflection;
using System.Security.Claims;

namespace Briraria.Platform.Storage.Middleware;

public static class MiddlewareContextFactoryExtensions
{
    public static async Task<MutationContext> CreateMutationContextAsync(this IMiddlewareContextFactory middlewareContextFactory,
        ClaimsPrincipal user, System.Collections.Generic.IDictionary<string, object> userData = default, CancellationToken cancellationToken = default)
    {
        var userId = GetUserId(user);
        return await middlewareContextFactory.CreateMutationContextAsync(userId, userData, cancellationToken);
    }

    public static async Task<QueryContext<TEntity>> CreateQueryContextAsync<TEntity>(this IMiddlewareContextFactory middlewareContextFactory,
        ClaimsPrincipal user, System.Collections.Generic.IDictionary<string, object> userData = default, CancellationToken cancellationToken = default)
    {
        var userId = GetUserId(user);
        return await middlewareContextFactory.CreateQueryContextAsync<TEntity>(userId, userData, cancellationToken);
    }

    public static async Task<IMiddlewareContext> CreateQueryContextAsync(this IMiddlewareContextFactory middlewareContextFactory,
        string userId, Type entityType, System.Collections.Generic.IDictionary<string, object> userData = default, CancellationToken cancellationToken = default)
    {
        // GetMethod(string) needs this name to be unique among the interface's public methods,
        // otherwise it throws AmbiguousMatchException.
        var serviceMethod = typeof(IMiddlewareContextFactory)
            .GetMethod(nameof(middlewareContextFactory.CreateQueryContextAsync))
            .MakeGenericMethod(entityType);

        var invokeTask = (Task)serviceMethod.Invoke(middlewareContextFactory, [userId, userData, cancellationToken]);

        await invokeTask;
        // Awaiting first lets a fault surface as its exception; dynamic then reads Result from the
        // closed Task<QueryContext<T>>.
        return ((dynamic)invokeTask).Result;
    }

    private static string GetUserId(ClaimsPrincipal user)
    {
        // The id is returned only when a non-empty name-identifier claim exists and at least one
        // identity is authenticated; otherwise it is null.
        var result = user?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        if (string.IsNullOrEmpty(result))
            return null;
        if (!user.Identities.Any(i => i.IsAuthenticated))
            return null;
        return result;
    }
}
