/*
 * Middleware context for writes, adding an integer Result set by the pipeline. None of its
 * constructors passes a cache or clears CallInfo.
 */
using System.Security.Claims;
using Microsoft.Extensions.Caching.Memory;

namespace Briraria.Platform.Storage.Middleware;

public class MutationContext : MiddlewareContextBase
{
    /// <summary>
    /// Takes the user from ClaimsPrincipal.Current and starts with an empty bag.
    /// </summary>
    public MutationContext(CancellationToken cancellationToken = default)
        : base(ClaimsPrincipal.Current, default, null, null, false, cancellationToken)
    {
    }

    /// <summary>
    /// Copies user, db, token and a fresh copy of the bag from another context, but not its cache.
    /// </summary>
    public MutationContext(IMiddlewareContext sourceData)
        : base(sourceData.User, sourceData.UserData, sourceData.Db, null, false, sourceData.CancellationToken)
    {
    }

    public MutationContext(IDbContext db, ClaimsPrincipal user, CancellationToken cancellationToken = default)
        : base(user: user, sourceUserDataToCopyFrom: null, db: db, cache: null, cleanCallInfo: false, cancellationToken: cancellationToken)
    {
    }

    public MutationContext(ClaimsPrincipal user, System.Collections.Generic.IDictionary<string, object> userData = default, IDbContext db = default, CancellationToken cancellationToken = default)
        : base(user, userData, db, null, false, cancellationToken)
    {
    }

    public int Result { get; set; }
}
