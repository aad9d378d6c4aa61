/*
 * Runs a mutation pipeline as the save step for an IDbContext. The context is set on the
 * MutationContext, the pipeline delegate is awaited, and the int it leaves in Result is returned.
 * The first overload resolves the pipeline from the service provider.
 */
using Microsoft.Extensions.DependencyInjection;
using Briraria.Platform.Middleware;

namespace Briraria.Platform.Storage.Middleware;

public static class DbContextExtension
{
    public static async Task<int> SaveChangesAsync(this IDbContext db, IServiceProvider provider, MutationContext mutationContext)
    {
        var pipeline = provider.GetService<Briraria.Platform.Middleware.Delegate<MutationContext>>();
        return await db.SaveChangesAsync(pipeline, mutationContext);
    }

    public static async Task<int> SaveChangesAsync(this IDbContext db, Briraria.Platform.Middleware.Delegate<MutationContext> pipeline, MutationContext mutationContext)
    {
        mutationContext.Db = db;
        await pipeline(mutationContext);
        return mutationContext.Result;
    }
}
