/*
 * Mutation middleware that puts the injected change-tracker index on the context before calling
 * the next step. Later steps in the pipeline can then read that index from the context.
 */
using Briraria.Platform.Middleware;

namespace Briraria.Platform.Storage.Middleware;

public class IndexChangeTrackerMiddleware : IMiddleware<MutationContext>
{
    private IChangeTrackerIndex _changeTrackerIndex;

    public IndexChangeTrackerMiddleware(IChangeTrackerIndex changeTrackerIndex)
    {
        _changeTrackerIndex = changeTrackerIndex;
    }

    public async Task InvokeAsync(MutationContext context, Briraria.Platform.Middleware.Delegate<MutationContext> next)
    {
        context.SetChangeTrackerIndex(_changeTrackerIndex);
        await next(context);
    }
}
