/*
 * Runs every IDatabaseInitializer registered in the context's services against that context. They
 * run inside the context's execution strategy and a single database transaction, so their seeds
 * commit together or not at all.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public static class DbContextExtensions
{
    public static void Seed(this DbContext context)
    {
        var initializers = context.GetService<IEnumerable<IDatabaseInitializer>>();

        context.Database.CreateExecutionStrategy().Execute(() =>
        {
            // The transaction begins inside the strategy delegate so that a retrying strategy
            // replays the whole unit. If an initializer throws, Commit is skipped and disposing
            // the transaction rolls it back.
            using var transaction = context.Database.BeginTransaction();
            foreach (var initializer in initializers)
            {
                initializer.Seed(context);
            }

            transaction.Commit();
        });
    }

    public static async Task SeedAsync(this DbContext context, CancellationToken cancellationToken = default)
    {
        var initializers = context.GetService<IEnumerable<IDatabaseInitializer>>();

        await context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
            foreach (var initializer in initializers)
            {
                // Initializers seed synchronously; the token only reaches the calls that begin and
                // commit the transaction.
                initializer.Seed(context);
            }
            await transaction.CommitAsync(cancellationToken);
        });
    }
}
