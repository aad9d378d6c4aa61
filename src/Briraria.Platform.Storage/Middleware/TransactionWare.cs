/*
 * Runs the rest of a mutation pipeline inside a database transaction and refreshes a memory cache
 * around it. When the context's database has no current transaction, it opens one within the
 * provider's execution strategy, awaits next and commits. When one already exists, it joins it
 * simply by calling next. If an invalidator for T is registered, cache invalidation is prepared
 * before the work and performed after it.
 */
using Briraria.Platform.Middleware;
using Microsoft.EntityFrameworkCore;
using Briraria.Platform.Storage.Caching;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage.Middleware;

/// <summary> Midleware для работу с транзакциями </summary>
public class TransactionWare<T> : IMiddleware<MutationContext> where T : IDbContext
{
    private IMemoryCacheInvalidator<IDbContext> _memoryCacheInvalidator;
    private readonly IServiceProvider _serviceProvider;

    public TransactionWare(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        // GetService returns null when no invalidator for T is registered, and that turns off both
        // cache steps.
        _memoryCacheInvalidator = (IMemoryCacheInvalidator<IDbContext>)_serviceProvider.GetService<IMemoryCacheInvalidator<T>>();
    }

    public async Task InvokeAsync(MutationContext context, Delegate<MutationContext> next)
    {
        if (_memoryCacheInvalidator != null)
            _memoryCacheInvalidator.CheckForUpdates(context);

        if (context.Db.Database.CurrentTransaction == null)
        {
            // The execution strategy may re-run the whole delegate on transient failures, so the
            // transaction and every later middleware are retried together as a unit.
            var strategy = context.Db.Database.CreateExecutionStrategy();
            await strategy.ExecuteAsync(async () =>
            {
                await using var transaction = await context.Db.Database.BeginTransactionAsync(context.CancellationToken);
                await next(context);
                // If next throws, CommitAsync is not reached, and disposing the transaction ends
                // it without a commit.
                await transaction.CommitAsync();
            });
        }
        else
            await next(context);

        // Invalidation runs only after the commit, or after next in the joined case; an exception
        // from next skips it.
        if (_memoryCacheInvalidator != null)
            await _memoryCacheInvalidator.InvalidateAsync();
    }
}
