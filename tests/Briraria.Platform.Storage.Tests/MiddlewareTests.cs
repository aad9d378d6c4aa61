/*
 * Builds hosts whose query and mutation middleware pipelines come from a JSON settings file,
 * optionally joined with a host module's own mutation middleware, and checks what runs through
 * them. Queries pass a QueryContext made per call by Query, which can carry a memory cache; the
 * cache test shows which results are reused. Saves pass a MutationContext, and RefusingWare throws
 * after the save so the test can see the transaction rolled back and RecordingInvalidator count
 * the cache check. The last test joins module pipelines in dependency order and refuses a cycle.
 */
using System.Security.Claims;
using Briraria.Platform.Metadata;
using Briraria.Platform.Middleware;
using Briraria.Platform.Storage.Caching;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Briraria.Platform.Storage.Tests;

/// <summary>J16-J18, J26: the query and mutation pipelines assembled from the shipped settings.</summary>
public class MiddlewareTests : IAsyncLifetime
{
    private ServiceProvider _provider = null!;
    private IServiceScope _scope = null!;
    private IShopDb _db = null!;
    /// <summary>
    /// A single instance registered as the cache invalidator, so the tests can read its counter.
    /// </summary>
    private readonly RecordingInvalidator _invalidator = new();

    /// <summary>The shipped pipelines plus a host module whose own middleware runs after the save.</summary>
    public static ServiceProvider Start(string database, Action<IServiceCollection>? more = null, Dictionary<string, string?>? module = null)
    {
        // The JSON file holds the shipped pipelines. The in-memory entries are added after it, so
        // a module's keys join or override them.
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "Settings", "storage-middleware.json"))
            .AddInMemoryCollection(module ?? [])
            .Build();
        return Host.Start(s =>
        {
            s.AddDbContext(HbmProviderType.PostgreSQL, TestDatabase.ConnectionString(database), typeof(IShopDb), typeof(ShopDb));
            s.AddMemoryCache();
            s.AddDefaultBlobServices();
            // Mutation middleware is registered for the IShopDb context, and query middleware for
            // Customer through the open QueryContext<> type.
            s.AddMiddleware(configuration.GetMiddlewareOptions(MiddlewareType.Mutation), typeof(MutationContext), typeof(IShopDb));
            s.AddMiddleware(configuration.GetMiddlewareOptions(MiddlewareType.Query), typeof(QueryContext<>), typeof(Customer));
            more?.Invoke(s);
        });
    }

    public async Task InitializeAsync()
    {
        // The host module adds MutationWare first and RefusingWare second to the mutation
        // pipeline.
        _provider = Start("middleware", s => s.AddSingleton<IMemoryCacheInvalidator<IShopDb>>(_invalidator),
            new Dictionary<string, string?> { ["Briraria:Modules:Host:MiddlewareOptions:Mutation:Uses:0:Type"] = typeof(MutationWare).AssemblyQualifiedName,
                    ["Briraria:Modules:Host:MiddlewareOptions:Mutation:Uses:1:Type"] = typeof(RefusingWare).AssemblyQualifiedName });
        _db = await _provider.Recreate<IShopDb>();
        await _db.Seed();
        _scope = _provider.CreateScope();
        // The seeding context came from Recreate; the tests use a fresh context from the scope.
        _db = _scope.ServiceProvider.GetRequiredService<IShopDb>();
    }

    public async Task DisposeAsync()
    {
        _scope.Dispose();
        await _provider.DisposeAsync();
    }

    /// <summary>
    /// Each call makes a new query context for user u1. When no cache is given, the context gets
    /// none.
    /// </summary>
    private async Task<QueryContext<Customer>> Query(IMemoryCache? cache = null)
    {
        var context = await _scope.ServiceProvider.GetRequiredService<IMiddlewareContextFactory>().CreateQueryContextAsync<Customer>("u1");
        context.Cache = cache;
        return context;
    }

    [Fact]
    public async Task Queries_run_through_the_query_pipeline()
    {
        var sp = _scope.ServiceProvider;

        Assert.Equal(3, (await _db.Customers.ToListAsync(sp, await Query())).Count);
        Assert.Equal(2, await _db.Customers.Where(c => c.City != null).CountAsync(sp, await Query()));
        Assert.True(await _db.Customers.AnyAsync(c => c.Name == "alan", sp, await Query()));
        Assert.Equal("grace", (await _db.Customers.OrderByDescending(c => c.Name).FirstOrDefaultAsync(sp, await Query()))!.Name);
        _db.ChangeTracker.Clear();
        // LoadAsync brings the rows into the change tracker, which was cleared just above, so
        // exactly one entry shows.
        await _db.Customers.Where(c => c.Name == "Ada").LoadAsync(sp, await Query());
        Assert.Single(_db.ChangeTracker.Entries<Customer>());
        // GroupCountAsync takes the grouping query as a function. Grouping by whether City is null
        // gives two customers with a city and one without.
        var counts = await _db.Customers.GroupCountAsync(q => q.GroupBy(c => c.City == null).Select(g => new KeyCounter<bool> { Key = g.Key, Count = g.Count() }), sp, await Query());
        Assert.Equal([(false, 2), (true, 1)], counts.Select(c => (c.Key, c.Count)).OrderBy(c => c.Key));
        Assert.Equal(["Ada", "Alan", "grace"], (await _db.Customers.ToListAsync(q => q.OrderBy(c => c.Name).Select(c => c.Name), sp, await Query())));
    }

    [Fact]
    public async Task Cache_keeps_results_per_query_projection_and_captured_value()
    {
        var cache = _provider.GetRequiredService<IMemoryCache>();
        var sp = _scope.ServiceProvider;
        // The cached count must depend on the captured value. Name lengths greater than 3 give two
        // customers and greater than 4 only one, so a cache keyed on the expression text alone
        // would return 2 both times.
        var longerThan = 3;
        Assert.Equal(2, await _db.Customers.CountAsync(c => c.Name.Length > longerThan, sp, await Query(cache)));
        longerThan = 4;
        Assert.Equal(1, await _db.Customers.CountAsync(c => c.Name.Length > longerThan, sp, await Query(cache)));

        Assert.Equal(3, (await _db.Customers.ToListAsync(sp, await Query(cache))).Count);
        // Raw SQL bypasses the mutation pipeline, so nothing invalidates the cache. Orders are
        // deleted first because they reference customers.
        await _db.Database.ExecuteSqlRawAsync("delete from \"Orders\"; delete from \"Customers\" where \"Name\" = 'Alan'");
        // The same query is still answered from the cache, with three rows.
        Assert.Equal(3, (await _db.Customers.ToListAsync(sp, await Query(cache))).Count);
        // A different projection is a different cache entry, so it is read from the database,
        // which now holds two customers.
        Assert.Equal(["Ada", "grace"], await _db.Customers.ToListAsync(q => q.OrderBy(c => c.Name).Select(c => c.Name), sp, await Query(cache)));
    }

    [Fact]
    public async Task Saves_run_in_a_transaction_that_the_host_middleware_can_roll_back()
    {
        var factory = _scope.ServiceProvider.GetRequiredService<IMiddlewareContextFactory>();
        // The mutation context for user u2 carries that name as its NameIdentifier claim.
        var context = await factory.CreateMutationContextAsync("u2");
        // One insert and one update, which RefusingWare reports as 2 rows.
        _db.Customers.Add(new Customer { Name = "Edsger" });
        (await _db.Customers.SingleAsync(c => c.Name == "Ada")).City = "Cambridge";

        Assert.Equal("u2", context.User.FindFirst(ClaimTypes.NameIdentifier)!.Value);
        // The save completes inside the pipeline, then RefusingWare throws, so the exception
        // reaches the caller.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _db.SaveChangesAsync(_scope.ServiceProvider, context));
        Assert.Equal("refused after 2 rows", error.Message);
        Assert.Equal(["Ada"], context.TrackedEntities<ICustomer>().Where(c => c.Name == "Ada").Select(c => c.Name));
        // The invalidator is consulted once for the save even though the save is refused.
        Assert.Equal(1, _invalidator.Checked);
        // A new scope reads through a fresh context and must not find the inserted row, which
        // shows the transaction was rolled back.
        Assert.False(await _provider.CreateScope().ServiceProvider.GetRequiredService<IShopDb>().Customers.AnyAsync(c => c.Name == "Edsger"));
    }

    [Fact]
    public void Module_pipelines_are_joined_in_order()
    {
        static MiddlewareUse Use(Type type) => new() { Type = type.AssemblyQualifiedName };
        var (a, b, c, d) = (typeof(MutationWare), typeof(RefusingWare), typeof(IndexChangeTrackerMiddleware), typeof(UploadBlobsMutationWare));

        // The first list orders a, b, d and the second b, c, d. The join keeps both orders and
        // gives a, b, c, d.
        var joined = MiddlewareOptions.TopologicalJoin([
            new() { Uses = [Use(a), Use(b), Use(d)] },
            new() { Uses = [Use(b), Use(c), Use(d)] }]);

        Assert.Equal([a, b, c, d], joined.Uses.Select(u => u.GetMiddlewareType()));
        // The second list puts b before a, which the first list contradicts. Here a is written
        // with only its simple assembly name, so the cycle is found only because both spellings
        // resolve to the same type.
        Assert.Throws<InvalidOperationException>(() => MiddlewareOptions.TopologicalJoin([
            new() { Uses = [Use(a), Use(b)] },
            new() { Uses = [Use(b), new() { Type = a.FullName + ", " + a.Assembly.GetName().Name }] }]));
    }

    /// <summary>A host's middleware that refuses what was saved.</summary>
    public class RefusingWare : IMiddleware<MutationContext>
    {
        public async Task InvokeAsync(MutationContext context, Delegate<MutationContext> next)
        {
            // The rest of the pipeline, including the save, runs first, so context.Result holds
            // the saved row count when the exception is thrown.
            await next(context);
            throw new InvalidOperationException($"refused after {context.Result} rows");
        }
    }

    private sealed class RecordingInvalidator : IMemoryCacheInvalidator<IShopDb>
    {
        /// <summary>
        /// Public so the tests can read how many times CheckForUpdates ran.
        /// </summary>
        public int Checked;
        public void CheckForUpdates(MutationContext context) => Checked++;
        public Task InvalidateAsync() => Task.CompletedTask;
    }
}
