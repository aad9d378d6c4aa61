/*
 * Declares filter classes for customers and orders and checks the rows they select against a
 * PostgreSQL database seeded in InitializeAsync. Each filter property is an operation set tagged
 * with the entity it reads from, and Where(filter, serviceProvider) turns the filter into a LINQ
 * predicate. Navigation properties are followed through the entity model. Properties marked
 * Polymorphic take their linked rows from the query expressions in Links. Other tests cover
 * constant binding, full-text options and hits, dense ranking, array expressions, and the SQL that
 * SQL Server and Oracle produce without a live server.
 */
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Filters;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.Attributes;
using Briraria.Platform.Storage.Filters.OperationSets;
using Briraria.Platform.Storage.Filters.FilterItems;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;
using System.Linq.Expressions;
using Briraria.Platform.Storage.FullText;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Briraria.Platform.Storage.Tests;

/// <summary>
/// Points the filter's key lookup at Links.CustomersByKeys on IShopDb, matched against Customer.Id.
/// </summary>
[Filters.Attributes.PrimaryKey(typeof(IShopDb), nameof(Links.CustomersByKeys), typeof(Links), nameof(Customer.Id))]
public class CustomerFilter : QueryFilter<Customer>
{
    [PropertyOwner(typeof(Customer))] public LongOperationSet? Id { get; set; }
    [PropertyOwner(typeof(Customer))] public StringOperationSet? Name { get; set; }
    [PropertyOwner(typeof(Customer))] public NullableStringOperationSet? City { get; set; }
    /// <summary>
    /// Reached through the Customer.Orders navigation. LinkedOrders below reaches orders through
    /// the Links.CustomerOrders query instead.
    /// </summary>
    [PropertyOwner(typeof(Customer)), NavigationProperty(typeof(Order))] public CollectionOperationSet<OrderFilter>? Orders { get; set; }
    [Polymorphic(typeof(IShopDb), nameof(Links.CustomerOrders), typeof(Links)), NavigationProperty(typeof(Order))]
    public CollectionOperationSet<OrderFilter>? LinkedOrders { get; set; }
    /// <summary>
    /// Nested filters of the same type. Per And_or_lists_combine_filters, an Or list keeps a row
    /// that matches any entry, and an And list keeps a row that matches every entry.
    /// </summary>
    public List<CustomerFilter>? And { get; set; }
    public List<CustomerFilter>? Or { get; set; }
}

public class OrderFilter : QueryFilter<Order>
{
    [PropertyOwner(typeof(Order))] public StringOperationSet? Item { get; set; }
    [PropertyOwner(typeof(Order))] public DecimalOperationSet? Price { get; set; }
    [PropertyOwner(typeof(Order))] public BoolOperationSet? Paid { get; set; }
    [PropertyOwner(typeof(Order))] public NullableDateTimeOperationSet? PlacedAt { get; set; }
    [PropertyOwner(typeof(Order))] public NullableTimeSpanOperationSet? Duration { get; set; }
    [PropertyOwner(typeof(Order))] public GuidOperationSet? Ref { get; set; }
    [PropertyOwner(typeof(Order))] public EnumOperationSet<OrderKind>? Kind { get; set; }
    [PropertyOwner(typeof(Order))] public DoubleOperationSet? Weight { get; set; }
    [PropertyOwner(typeof(Order))] public NullableByteArrayOperationSet? Data { get; set; }
    /// <summary>
    /// A single related customer: Matches applies the nested filter, and IsNull tests whether there
    /// is a customer at all.
    /// </summary>
    [PropertyOwner(typeof(Order)), NavigationProperty(typeof(Customer))] public XToOneOperationSet<CustomerFilter>? Customer { get; set; }
    [Polymorphic(typeof(IShopDb), nameof(Links.OrderOwner), typeof(Links)), NavigationProperty(typeof(Customer))]
    public XToOneOperationSet<CustomerFilter>? Owner { get; set; }
}

/// <summary>Polymorphic links: the linked rows found by a query instead of a navigation.</summary>
public static class Links
{
    /// <summary>
    /// Returns, for each customer, the orders whose CustomerId equals its Id. The context is
    /// captured in the lambda and cast to IShopDb, so the inner query is part of the expression the
    /// outer query translates.
    /// </summary>
    public static LambdaExpression CustomerOrders(IDbContext db) =>
        (Expression<Func<Customer, IEnumerable<Order>>>)(c => ((IShopDb)db).Orders.Where(o => o.CustomerId == c.Id));

    /// <summary>
    /// Turns key records into a predicate on Customer.Id. Each record must be a
    /// KeyRecord&lt;long&gt;, since Cast fails on any other type when the sequence is read.
    /// AsQueryable lets the keys take part in the query, and a customer matches when any key's
    /// Item1 equals its Id.
    /// </summary>
    public static LambdaExpression CustomersByKeys(IDbContext db, IEnumerable<IKeyRecord> keys)
    {
        var keyQuery = db.AsQueryable(keys.Cast<KeyRecord<long>>());
        return (Expression<Func<Customer, bool>>)(c => keyQuery.Any(k => k.Item1 == c.Id));
    }

    /// <summary>
    /// The reverse link, from an order to the customers whose Id equals its CustomerId. It is given
    /// as a collection so that Owner can be filtered like a link to one.
    /// </summary>
    public static LambdaExpression OrderOwner(IDbContext db) =>
        (Expression<Func<Order, IEnumerable<Customer>>>)(o => ((IShopDb)db).Customers.Where(c => c.Id == o.CustomerId));
}

/// <summary>J7: filter objects turned into LINQ over a registered context.</summary>
public class FilterTests : IAsyncLifetime
{
    private ServiceProvider _provider = null!;
    /// <summary>
    /// Where resolves its helpers from this scope's provider. _db comes from the same scope, not
    /// from the context used for seeding.
    /// </summary>
    private IServiceScope _scope = null!;
    private IShopDb _db = null!;

    public async Task InitializeAsync()
    {
        _provider = Host.StartShop("filters");
        await (await _provider.Recreate<IShopDb>()).Seed();
        _scope = _provider.CreateScope();
        _db = _scope.ServiceProvider.GetRequiredService<IShopDb>();
    }

    public async Task DisposeAsync()
    {
        // The scope is disposed before the provider that created it.
        _scope.Dispose();
        await _provider.DisposeAsync();
    }

    /// <summary>
    /// Ordering by name keeps the list assertions independent of the order in which the database
    /// returns rows.
    /// </summary>
    private Task<List<string>> Customers(CustomerFilter filter) =>
        _db.Customers.Where(filter, _scope.ServiceProvider).OrderBy(c => c.Name).Select(c => c.Name).ToListAsync();

    private Task<List<string>> Orders(OrderFilter filter) =>
        _db.Orders.Where(filter, _scope.ServiceProvider).OrderBy(o => o.Item).Select(o => o.Item).ToListAsync();

    [Fact]
    public async Task Operation_sets_select_the_matching_rows()
    {
        Assert.Equal(["Ada", "Alan"], await Customers(new() { Name = new() { StartsWith = new("A") } }));
        // Greater is strict, so only prices above 5 count.
        Assert.Equal(["Engine"], await Orders(new() { Price = new() { Greater = new(5m) } }));
        Assert.Equal(["Compiler", "Engine"], await Orders(new() { Paid = new() { Equal = new(true) } }));
        Assert.Equal(["Compiler"], await Orders(new() { PlacedAt = new() { GreaterOrEqual = new(new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc)) } }));
        Assert.Equal(["Engine"], await Orders(new() { Duration = new() { Equal = new(TimeSpan.FromHours(2)) } }));
        Assert.Equal(["Engine"], await Orders(new() { Ref = new() { Equal = new(Guid.Parse("11111111-1111-1111-1111-111111111111")) } }));
        Assert.Equal(["Engine"], await Orders(new() { Kind = new() { Equal = new(OrderKind.Wholesale) } }));
        Assert.Equal(["Cards", "Engine"], await Orders(new() { Weight = new() { Less = new(2.0) } }));
        // IsNull on a nullable byte array selects the orders that have no Data.
        Assert.Equal(["Cards", "Compiler"], await Orders(new() { Data = new() { IsNull = true } }));
        // In takes several keys. Ids 1 and 2 are expected to be these two customers, and the
        // full-text test below relies on that.
        Assert.Equal(["Ada", "grace"], await Customers(new() { Id = new() { In = new(1, 2) } }));
    }

    [Fact]
    public async Task Collections_match_any_all_none_and_count()
    {
        // One nested order filter, reused under each collection operation.
        var paid = new OrderFilter { Paid = new() { Equal = new(true) } };

        Assert.Equal(["Ada", "grace"], await Customers(new() { Orders = new() { Any = paid } }));
        // The customer expected here and again under None below can only have no orders. All is
        // true for an empty collection, and None is true because nothing in it matches.
        Assert.Equal(["Alan", "grace"], await Customers(new() { Orders = new() { All = paid } }));
        Assert.Equal(["Alan"], await Customers(new() { Orders = new() { None = paid } }));
        // Count filters on the number of orders through a number operation set; only one customer
        // is expected to have more than one.
        Assert.Equal(["Ada"], await Customers(new() { Orders = new() { Count = new() { Greater = new(1) } } }));
        // An empty filter matches every order, so All is true for every customer, with or without
        // orders.
        Assert.Equal(["Ada", "Alan", "grace"], await Customers(new() { Orders = new() { All = new() } }));
    }

    [Fact]
    public async Task Links_to_one_match_and_test_for_null()
    {
        // Matches applies the nested customer filter to each order's customer.
        Assert.Equal(["Cards", "Engine"], await Orders(new() { Customer = new() { Matches = new() { City = new() { Equal = new("london") } } } }));
        // NotEqual("GRACE") drops the row stored in lowercase, so string comparisons in these
        // filters ignore case.
        Assert.Equal(["Ada"], await Customers(new() { City = new() { IsNull = false }, Name = new() { NotEqual = new("GRACE") } }));
        Assert.Equal(["Alan"], await Customers(new() { City = new() { IsNull = true } }));
        // No order lacks a customer, so asking for a null Customer returns nothing.
        Assert.Empty(await Orders(new() { Customer = new() { IsNull = true } }));
    }

    [Fact]
    public async Task And_or_lists_combine_filters()
    {
        // Or keeps a row that matches any of its filters, and Equal("ada") matches the capitalised
        // name.
        Assert.Equal(["Ada", "grace"], await Customers(new()
        {
            Or = [new() { Name = new() { Equal = new("ada") } }, new() { City = new() { Contains = new("york") } }]
        }));
        // And needs every entry to match. Both names starting with a are candidates, but only one
        // of them has a City.
        Assert.Equal(["Ada"], await Customers(new()
        {
            And = [new() { Name = new() { StartsWith = new("a") } }, new() { City = new() { IsNull = false } }]
        }));
    }

    [Fact]
    public async Task Filters_bind_constants_when_parameter_binding_is_off()
    {
        // A separate host with UseParameterBindingIntoQuery turned off, so filter values go into
        // the query as constants instead of parameters; the result must not change.
        await using var provider = Host.Start(s => s
            .Configure<Briraria.Platform.Storage.Configurations.StorageConfiguration>(c => c.UseParameterBindingIntoQuery = false)
            .AddDbContext(Briraria.Platform.Metadata.HbmProviderType.PostgreSQL, TestDatabase.ConnectionString("filters"), typeof(IShopDb), typeof(ShopDb)));
        using var scope = provider.CreateScope();

        var items = await scope.ServiceProvider.GetRequiredService<IShopDb>().Orders
            .Where(new OrderFilter { Price = new() { Greater = new(5m) } }, scope.ServiceProvider).Select(o => o.Item).ToListAsync();

        Assert.Equal(["Engine"], items);
    }

    [Fact]
    public async Task A_string_operation_without_a_value_is_refused()
    {
        // An empty string counts as no value for StartsWith, and the refusal's message must
        // mention DbFunctions.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => Customers(new() { Name = new() { StartsWith = new("") } }));

        Assert.Contains("DbFunctions", e.Message);
    }

    [Fact]
    public void Array_expressions_take_nulls_and_nullable_items()
    {
        // NewArrayExpression builds a string array holding a null item, and ArrayExpression builds
        // an int? array. Each is compiled and called so the values can be read back.
        Assert.Equal(["a", null], Expression.Lambda<Func<string?[]>>(new object?[] { "a", null }.NewArrayExpression(typeof(string))).Compile()());
        Assert.Equal([1, null], Expression.Lambda<Func<int?[]>>(new object?[] { 1, null }.ArrayExpression(typeof(int?))).Compile()());
    }

    [Fact]
    public async Task Polymorphic_links_match_and_test_for_null()
    {
        // The link query stands in for a navigation. The lowercase item name again relies on
        // matching that ignores case.
        Assert.Equal(["grace"], await Customers(new() { LinkedOrders = new() { Any = new() { Item = new() { Equal = new("compiler") } } } }));
        Assert.Equal(["Compiler"], await Orders(new() { Owner = new() { Matches = new() { City = new() { EndsWith = new("YORK") } } } }));
        // Every order has an owner found through the link query, so IsNull false keeps all three
        // orders and IsNull true keeps none.
        Assert.Equal(["Cards", "Compiler", "Engine"], await Orders(new() { Owner = new() { IsNull = false } }));
        Assert.Empty(await Orders(new() { Owner = new() { IsNull = true } }));
    }

    [Fact]
    public void Full_text_options_are_bound_from_configuration()
    {
        // Keys under the Search section, given as strings that binding converts to an int and a
        // bool.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Search:FullTextSearchSize"] = "25",
            ["Search:UseCaching"] = "true",
        }).Build();
        var services = new ServiceCollection();

        // Returns the bound options and registers that same instance, which the Same assertion
        // checks.
        var option = services.AddFullTextConfiguration(configuration, "Search");

        Assert.Equal((25, true), (option.FullTextSearchSize, option.UseCaching));
        Assert.Same(option, services.BuildServiceProvider().GetRequiredService<FullTextOption>());
    }

    [Fact]
    public async Task Full_text_condition_keeps_the_hits_that_the_caller_supplies()
    {
        // Builds the filter tree directly instead of passing the filter to Where, so the full-text
        // leaf can be given its hits before the query is built.
        var filterItem = new QueryFilterItem(new CustomerFilter { Name = new() { FullText = new("engine inventor") } }, typeof(Customer));
        // Single requires exactly one full-text comparison anywhere in the tree.
        var fullText = filterItem.CurrentAndChildrenDeep.OfType<ComparisonFilterItem>().Single(i => i.IsFullText);
        // The search text is not looked up here. The supplied hits name keys 1 and 3, and the
        // query is expected to keep exactly those customers.
        fullText.FullTextData = new FullTextData { BatchHits = [new() { PrimaryKeyValue = 1L, Score = 2 }, new() { PrimaryKeyValue = 3L, Score = 1 }] };

        var names = await _db.Customers.Where(filterItem, _scope.ServiceProvider).OrderBy(c => c.Name).Select(c => c.Name).ToListAsync();

        // Key 1 is one of the Ids the In test expects; key 3 must be the customer that the In test
        // leaves out.
        Assert.Equal(["Ada", "Alan"], names);
    }

    [Fact]
    public void Dense_ranks_give_tied_hits_one_rank()
    {
        var key = typeof(Customer).GetProperty(nameof(Customer.Id))!;
        // Three hits; the first two tie on their sort value.
        FullTextResultHit[] hits = [new() { PrimaryKeyValue = 1L, SortValues = ["a"] }, new() { PrimaryKeyValue = 2L, SortValues = ["a"] }, new() { PrimaryKeyValue = 3L, SortValues = ["b"] }];

        // Builds key records whose Item2 holds the rank. Dense ranking gives the tie one rank and
        // the next value the following rank, so a, a, b become 1, 1, 2 rather than 1, 1, 3.
        var ranks = Filters.Extensions.FullTextResultHitExtensions.GetDictionaryKeyRecordAndFullTextResultHitGeneric(hits, [key], true,
            Filters.Extensions.FullTextResultHitExtensions.GetKeyRecordFactory<KeyRecord<long, double>>([key], true)).Keys.Select(k => k.Item2);

        Assert.Equal([1d, 1d, 2d], ranks);
    }

    [Theory]
    [InlineData(Briraria.Platform.Metadata.HbmProviderType.SqlServer, "Server=localhost,1;Database=none;User Id=sa;Password=x;TrustServerCertificate=true")]
    [InlineData(Briraria.Platform.Metadata.HbmProviderType.Oracle, "User Id=none;Password=x;Data Source=localhost:1/none")]
    public void Other_providers_give_the_filter_sql(Briraria.Platform.Metadata.HbmProviderType providerType, string connectionString)
    {
        // The connection strings point at port 1 and made-up databases. ToQueryString only
        // generates SQL and opens no connection, so no server is needed.
        using var provider = Host.Start(s => s.AddDbContext(providerType, connectionString, typeof(IShopDb), typeof(ShopDb)));
        using var scope = provider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IShopDb>();

        var sql = db.Customers.Where(new CustomerFilter { City = new() { IsNull = true }, Orders = new() { Any = new() { Price = new() { Greater = new(1m) } } } },
            scope.ServiceProvider).ToQueryString();

        // EXISTS comes from the Any on the Orders collection, and IS NULL comes from the City
        // test.
        Assert.Contains("EXISTS", sql);
        Assert.Contains("IS NULL", sql);
    }
}
