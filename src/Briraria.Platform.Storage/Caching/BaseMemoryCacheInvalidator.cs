/*
 * Invalidator for IDbContext that does nothing: CheckForUpdates ignores the mutation and
 * InvalidateAsync completes at once.
 */
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.Storage.Caching;

public class BaseMemoryCacheInvalidator : IMemoryCacheInvalidator<IDbContext>
{
    /// <inheritdoc />
    public void CheckForUpdates(MutationContext context) { }

    /// <inheritdoc />
    public async Task InvalidateAsync() => await Task.CompletedTask;
}
