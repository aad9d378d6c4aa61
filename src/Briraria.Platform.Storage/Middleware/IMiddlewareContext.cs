using System.Security.Claims;

namespace Briraria.Platform.Storage.Middleware;

public interface IMiddlewareContext
{
    IDbContext Db { get; set; }

    ClaimsPrincipal User { get; }

    /// <summary>
    /// Contains any data send by client.
    /// If a mutation causes side effects on the api server, an OnSendRequest-Middleware can add these data too.
    /// So in a batched request you can review these AppData. You can use them to update the cache, if a mutation causes a side effect on an other entity than the mutated one by this request.
    /// </summary>
    IDictionary<string, object> UserData { get; }

    /// <summary>
    /// Token for the whole request; pass it on to async database calls.
    /// </summary>
    CancellationToken CancellationToken { get; }

    /// <summary>
    /// Writable, so a middleware step can set or clear the recorded exception.
    /// </summary>
    Exception Error { get; set; }
}
