/*
 * Obsolete way to create a mutation context for a user given either as a claims principal or as a
 * numeric id. Rights verification is off unless the caller asks for it, and cancellation is
 * optional.
 */
using Microsoft.Extensions.DependencyInjection;
using Briraria.Platform.Common;
using System;
using Briraria.Platform.Storage.Middleware;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Claims;

namespace Briraria.Platform.Storage;

[Obsolete("Use IMiddlewareContextFactory")]
public interface IMainMutationContextCreator
{
    Task<MutationContext> CreateAsync(ClaimsPrincipal user, bool verifyRights = false, CancellationToken cancellationToken = default);
    Task<MutationContext> CreateAsync(long userId, bool verifyRights = false, CancellationToken cancellationToken = default);
}
