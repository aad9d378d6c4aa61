/*
 * Saves pending changes on context.Db, stores the affected-row count in context.Result, then calls
 * the next middleware.
 */
using System.Threading.Tasks;
using Briraria.Platform.Middleware;

namespace Briraria.Platform.Storage.Middleware
{
    public class MutationWare : IMiddleware<MutationContext>
    {
        public async Task InvokeAsync(MutationContext context, Delegate<MutationContext> next)
        {
            context.Result = await context.Db.SaveChangesAsync(context.CancellationToken);
            await next(context);
        }
    }
}
