/*
 * Executes the read query described by a QueryContext with Entity Framework Core's async operators
 * and stores the answer in context.Result before passing control on. QueryType chooses the
 * operator, and Predicate, when set, selects the filtered overload. TransformQueryable reshapes
 * Source in the List and Count cases. Because next is awaited only after the query has completed,
 * middleware placed later in the pipeline can read or replace Result, and middleware placed
 * earlier see it once their own next call returns.
 */
using Briraria.Platform.Middleware;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.Storage.Middleware;

public class QueryWare<TSource> : IMiddleware<QueryContext<TSource>>
{
    /// <inheritdoc />
    public async Task InvokeAsync(QueryContext<TSource> context, Delegate<QueryContext<TSource>> next)
    {
        // Every branch awaits one database call with the context's cancellation token; a cancelled
        // token surfaces as an exception and next is not reached.
        switch (context.QueryType)
        {
            case QueryType.Any:
                // A null Predicate asks whether Source has any row at all; with one, whether any
                // row matches.
                if (context.Predicate == null)
                    context.Result = await context.Source.AnyAsync(context.CancellationToken);
                else context.Result = await context.Source.AnyAsync(context.Predicate, context.CancellationToken);
                break;
            case QueryType.All:
                // All is always called with Predicate, so this case expects one to be set.
                context.Result = await context.Source.AllAsync(context.Predicate, context.CancellationToken);
                break;
            case QueryType.Count:
                if (context.TransformQueryable == null)
                {
                    if (context.Predicate == null)
                        context.Result = await context.Source.CountAsync(context.CancellationToken);
                    else context.Result = await context.Source.CountAsync(context.Predicate, context.CancellationToken);
                }
                else
                    context.Result =
                        await context.TransformQueryable(context.Source).ToListAsync(context.CancellationToken);

                break;
            case QueryType.LongCount:
                // Works like the plain Count path but yields a long, for sources whose row count
                // can exceed int.MaxValue.
                if (context.Predicate == null)
                    context.Result = await context.Source.LongCountAsync(context.CancellationToken);
                else context.Result = await context.Source.LongCountAsync(context.Predicate, context.CancellationToken);
                break;
            // First and Last throw when no row qualifies, while FirstOrDefault and LastOrDefault
            // below store default(TSource) instead, for example null for a class entity.
            case QueryType.First:
                if (context.Predicate == null)
                    context.Result = await context.Source.FirstAsync(context.CancellationToken);
                else context.Result = await context.Source.FirstAsync(context.Predicate, context.CancellationToken);
                break;
            case QueryType.FirstOrDefault:
                if (context.Predicate == null)
                    context.Result = await context.Source.FirstOrDefaultAsync(context.CancellationToken);
                else
                    context.Result = await context.Source.FirstOrDefaultAsync(context.Predicate,
                        context.CancellationToken);
                break;
            case QueryType.Last:
                if (context.Predicate == null)
                    context.Result = await context.Source.LastAsync(context.CancellationToken);
                else context.Result = await context.Source.LastAsync(context.Predicate, context.CancellationToken);
                break;
            case QueryType.LastOrDefault:
                if (context.Predicate == null)
                    context.Result = await context.Source.LastOrDefaultAsync(context.CancellationToken);
                else
                    context.Result =
                        await context.Source.LastOrDefaultAsync(context.Predicate, context.CancellationToken);
                break;
            case QueryType.Single:
                // SingleAsync throws both when no row and when more than one row qualifies;
                // SingleOrDefault below throws only on more than one.
                var single = context.Predicate == null
                    ? await context.Source.SingleAsync(context.CancellationToken)
                    : await context.Source.SingleAsync(context.Predicate, context.CancellationToken);
                context.Result = single;
                break;
            case QueryType.SingleOrDefault:
                if (context.Predicate == null)
                    context.Result = await context.Source.SingleOrDefaultAsync(context.CancellationToken);
                else
                    context.Result =
                        await context.Source.SingleOrDefaultAsync(context.Predicate, context.CancellationToken);
                break;
            case QueryType.List:
                // Without a transform, Result is a List<TSource>. With one, the projection is
                // composed into the query before execution, so only the projected shape is
                // fetched, and Result is a List<object>.
                if (context.TransformQueryable == null)
                    context.Result = await context.Source.ToListAsync(context.CancellationToken);
                else
                    context.Result =
                        await context.TransformQueryable(context.Source).ToListAsync(context.CancellationToken);
                break;
            case QueryType.Array:
                // Uses Source as it stands, without Predicate or TransformQueryable, and stores a
                // TSource[].
                context.Result = await context.Source.ToArrayAsync(context.CancellationToken);
                break;
            case QueryType.Load:
                // Runs the query only so that its entities become tracked by the DbContext; no
                // value is stored.
                await context.Source.LoadAsync(context.CancellationToken);
                break;
            default:
                // A QueryType value without a case here stops the pipeline with an exception
                // before next.
                throw new ArgumentOutOfRangeException();
        }

        await next(context);
    }
}
