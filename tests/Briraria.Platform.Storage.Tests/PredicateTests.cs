/*
 * Checks that row-level predicates from a FilterPredicateProvider are pushed into EF queries by
 * AddFilterByPredicates. They reach the root set and also navigation collections used inside
 * projections, subqueries, ordering keys, Concat branches and predicates written against
 * interfaces. InitializeAsync recreates and seeds the "predicates" database for each test and
 * builds a provider that keeps only paid orders. The last two tests cover helpers that rewrite a
 * query inside its paging and that bind a member selector into a predicate.
 */
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Features.CustomFilterByEntity;
using Briraria.Platform.Storage.Predicates;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Briraria.Platform.Storage.Tests;

/// <summary>J8: row-level predicates injected into queries and the query rewriting helpers.</summary>
public class PredicateTests : IAsyncLifetime
{
    private ServiceProvider _provider = null!;
    private IShopDb _db = null!;
    private FilterPredicateProvider _paidOnly = null!;

    public async Task InitializeAsync()
    {
        _provider = Host.StartShop("predicates");
        _db = await _provider.Recreate<IShopDb>();
        await _db.Seed();
        var builder = new FilterPredicateProviderBuilder();
        // Every query filtered with _paidOnly counts only orders whose Paid is true; in the seed
        // these are Compiler and Engine.
        builder.AddPredicate<Order>(o => o.Paid);
        _paidOnly = builder.Build();
    }

    public async Task DisposeAsync() => await _provider.DisposeAsync();

    [Fact]
    public async Task Predicate_reaches_roots_and_navigations()
    {
        Assert.Equal(["Compiler", "Engine"], await _db.Orders.AddFilterByPredicates(_paidOnly).OrderBy(o => o.Item).Select(o => o.Item).ToListAsync());
        // The filter is added after Select, yet it still reaches c.Orders inside the projection.
        // Each customer's count covers paid orders only, giving [1, 0, 1] in name order.
        Assert.Equal([1, 0, 1], await _db.Customers.OrderBy(c => c.Name).Select(c => c.Orders.Count).AddFilterByPredicates(_paidOnly).ToListAsync());
        Assert.Equal([1, 0, 1], await _db.Customers.OrderBy(c => c.Name).Select(c => c.Orders.Where(o => o.Price > 0).Count()).AddFilterByPredicates(_paidOnly).ToListAsync());
        Assert.Equal([10m, 0m, 5m], await _db.Customers.OrderBy(c => c.Name).Select(c => c.Orders.Sum(o => o.Price)).AddFilterByPredicates(_paidOnly).ToListAsync());
        Assert.Equal([true, false, true], await _db.Customers.OrderBy(c => c.Name).Select(c => c.Orders.Any()).AddFilterByPredicates(_paidOnly).ToListAsync());
        // Orders.Count inside the Where is filtered too. No customer has more than one paid order,
        // so nothing is returned.
        Assert.Empty(await _db.Orders.Where(o => o.Customer!.Orders.Count > 1).AddFilterByPredicates(_paidOnly).ToListAsync());
        // Both Concat branches are filtered. The branch of orders under 4 adds no paid order, so
        // the count stays 2.
        Assert.Equal(2, await _db.Orders.Concat(_db.Orders.Where(o => o.Price < 4)).AddFilterByPredicates(_paidOnly).CountAsync());
    }

    [Fact]
    public async Task Predicate_keeps_its_meaning_in_all_key_selectors_sections_and_interfaces()
    {
        Assert.Equal(["Ada", "Alan", "grace"], await _db.Customers.Where(c => c.Orders.All(o => o.Price > 3)).OrderBy(c => c.Name).Select(c => c.Name).AddFilterByPredicates(_paidOnly).ToListAsync());
        // A boolean ordering key only sorts and does not filter. The two paid orders still come
        // back.
        Assert.Equal(["Compiler", "Engine"], await _db.Orders.OrderBy(o => o.Price > 6).Select(o => o.Item).AddFilterByPredicates(_paidOnly).ToListAsync());

        var withCity = new FilterPredicateProviderBuilder();
        // Customers without a City are removed. AddSection carries the customer predicate to
        // orders through their Customer navigation.
        withCity.AddPredicate<Customer>(c => c.City != null).AddSection<Order>(o => o.Customer!);
        Assert.Equal(["Ada:2", "grace:1"], await _db.Customers.OrderBy(c => c.Name).Select(c => c.Name + ":" + c.Orders.Count).AddFilterByPredicates(withCity.Build()).ToListAsync());

        var byInterface = new FilterPredicateProviderBuilder();
        // Predicates registered for ICustomer and IOrder apply to the entity types behind those
        // interfaces. Alan is removed and only paid orders are counted, giving [1, 1].
        byInterface.AddPredicate<ICustomer>(c => c.Name != "Alan");
        byInterface.AddPredicate<IOrder>(o => o.Paid);
        Assert.Equal([1, 1], await _db.Customers.OrderBy(c => c.Name).Select(c => c.Orders.Count).AddFilterByPredicates(byInterface.Build()).ToListAsync());
        Assert.Equal(["Ada", "grace"], await _db.Customers.AddFilterByPredicates(byInterface.Build()).OrderBy(c => c.Name).Select(c => c.Name).ToListAsync());
    }

    [Fact]
    public async Task Root_query_and_paging_are_rewritten()
    {
        var paged = _db.Orders.OrderBy(o => o.Item).Skip(1).Take(5);

        // The Where is put before Skip and Take. Paging then runs over the paid orders [Compiler,
        // Engine]: Skip(1) drops Compiler and leaves Engine.
        Assert.Equal(["Engine"], await paged.ModifyQueryInsidePaging(q => q.Where(o => o.Paid)).Select(o => o.Item).ToListAsync());
        Assert.Empty(await paged.InsertFalseInsidePaging().ToListAsync());
        // The Where is inserted beneath the named OrderBy. Skip(1) then drops the first of the
        // orders priced above 4, sorted by Item, which leaves Engine.
        Assert.Equal(["Engine"], await _db.Orders.OrderBy(o => o.Item).ModifyRootQuery(q => q.Where(o => o.Price > 4), nameof(Queryable.OrderBy))
            .Skip(1).Select(o => o.Item).ToListAsync());
    }

    [Fact]
    public async Task Predicate_helpers_bind_the_entity_parameter()
    {
        // And applies the value test p < 5 to the selected Price, so only Cards passes.
        var cheap = PredicateBuilder.New<Order>().And(o => o.Price, p => p < 5);
        // ApplyToExpression hands the lambda both the order and its selected Price, giving o.Paid
        // || o.Price < 3.
        var paidAndCheap = ((System.Linq.Expressions.Expression<Func<Order, decimal>>)(o => o.Price))
            .ApplyToExpression<Order, decimal>((o, p) => o.Paid || p < 3);

        Assert.Equal(["Cards"], await _db.Orders.Where(cheap).Select(o => o.Item).ToListAsync());
        Assert.Equal(["Cards", "Compiler", "Engine"], await _db.Orders.Where(paidAndCheap).OrderBy(o => o.Item).Select(o => o.Item).ToListAsync());
    }
}
