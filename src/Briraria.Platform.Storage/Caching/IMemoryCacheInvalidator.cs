/*
 * Cache invalidation for one context type: checks a mutation context for updates and invalidates
 * asynchronously.
 */
using System.Threading.Tasks;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.Storage.Caching;

public interface IMemoryCacheInvalidator<out T> where T : IDbContext
{
    void CheckForUpdates(MutationContext context);
    Task InvalidateAsync();
}
