/*
 * Holds the state that middleware contexts pass along a pipeline: the user, a string-keyed
 * UserData bag, the database context, the memory cache, a cancellation token and any error. The
 * copying constructor builds a new dictionary from the source bag, so later key writes on one
 * context do not show in the other. The values held in the bag are still shared between the two
 * contexts.
 */
using System.Security.Claims;
using Microsoft.Extensions.Caching.Memory;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Middleware.UserDataTypes;

namespace Briraria.Platform.Storage.Middleware;

public class MiddlewareContextBase : IMiddlewareContext
{
    public ClaimsPrincipal User { get; set; }

    public System.Collections.Generic.IDictionary<string, object> UserData { get; set; }

    public IDbContext Db { get; set; }

    public IMemoryCache Cache { get; set; }

    public CancellationToken CancellationToken { get; set; }

    public Exception? Error { get; set; }

    public MiddlewareContextBase()
    {
        UserData = new Dictionary<string, object>();
    }

    public MiddlewareContextBase(
        ClaimsPrincipal user,
        System.Collections.Generic.IDictionary<string, object> sourceUserDataToCopyFrom,
        IDbContext db = null,
        IMemoryCache cache = null,
        bool cleanCallInfo = false,
        CancellationToken cancellationToken = default)
    {
        // A null source yields an empty bag rather than null.
        var userData = sourceUserDataToCopyFrom != null ? new Dictionary<string, object>(sourceUserDataToCopyFrom) : new Dictionary<string, object>();
        User = user;
        UserData = userData;
        Cache = cache;
        CancellationToken = cancellationToken;
        Db = db;

        // CallInfo is cleared only after UserData is assigned, since SetCallInfo writes into that
        // bag.
        if (cleanCallInfo)
        {
            this.SetCallInfo(null);
        }
    }

    /// <summary>
    /// This shorter overload always clears CallInfo in the copied bag.
    /// </summary>
    public MiddlewareContextBase(ClaimsPrincipal user, System.Collections.Generic.IDictionary<string, object> sourceUserDataToCopyFrom, IDbContext db = null, IMemoryCache cache = null, CancellationToken cancellationToken = default)
        : this(user, sourceUserDataToCopyFrom, db, cache, true, cancellationToken)
    {
    }

    [Obsolete("Отпала необходимость в методе. Убираем во избежание неэффективности.")]
    public MiddlewareContextBase CreateForInnerCall()
    {
        return new MiddlewareContextBase(User, UserData, Db, Cache, CancellationToken);
    }

    public void EnsureUserData()
    {
        if (UserData == null)
        {
            UserData = new Dictionary<string, object>();
        }
    }
}
