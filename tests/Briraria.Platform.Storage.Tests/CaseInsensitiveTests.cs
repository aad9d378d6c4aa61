/*
 * Checks that queries through the shop context compare strings without regard to case. The seeded
 * customers are Ada, Alan and grace. Properties that are marked case-sensitive are compared as
 * stored. The tests also cover the nulls-first and nulls-last ordering extensions and raw SQL
 * queried by interface. The last test builds SQL Server and Oracle contexts only to inspect their
 * generated SQL with UPPER.
 */
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.Comparision;
using Briraria.Platform.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Briraria.Platform.Storage.Tests;

/// <summary>J4, J5, J6: queries through the registered context's query compiler and translators.</summary>
public class CaseInsensitiveTests : IAsyncLifetime
{
    private ServiceProvider _provider = null!;
    private IShopDb _db = null!;

    public async Task InitializeAsync()
    {
        _provider = Host.StartShop("case_insensitive");
        _db = await _provider.Recreate<IShopDb>();
        await _db.Seed();
    }

    public async Task DisposeAsync() => await _provider.DisposeAsync();

    /// <summary>
    /// Every name check goes through this helper, which orders by name and projects only the name
    /// so the lists can be compared directly.
    /// </summary>
    private Task<List<string>> Names(IQueryable<Customer> query) => query.OrderBy(c => c.Name).Select(c => c.Name).ToListAsync();

    [Fact]
    public async Task Equality_and_string_methods_ignore_case()
    {
        // "ADA" finds "Ada", and the later string methods match in the same way regardless of the
        // argument's case.
        Assert.Equal(["Ada"], await Names(_db.Customers.Where(c => c.Name == "ADA")));
        Assert.Equal(["grace"], await Names(_db.Customers.Where(c => string.Equals(c.Name, "Grace"))));
        Assert.Equal(["Ada", "Alan"], await Names(_db.Customers.Where(c => c.Name.StartsWith("a"))));
        Assert.Equal(["grace"], await Names(_db.Customers.Where(c => c.Name.EndsWith("CE"))));
        Assert.Equal(["Alan"], await Names(_db.Customers.Where(c => c.Name.Contains("LA"))));
        // The negation keeps every name that does not contain "rac" in any case, so only grace
        // drops out.
        Assert.Equal(["Ada", "Alan"], await Names(_db.Customers.Where(c => !c.Name.Contains("RAC"))));
        Assert.Equal(["Ada"], await Names(_db.Customers.Where(c => EF.Functions.Like(c.Name, "AD%"))));
        Assert.Equal(["grace"], await Names(_db.Customers.Where(c => c.Name.GreaterThan("B"))));
        Assert.Equal(["Ada", "Alan"], await Names(_db.Customers.Where(c => c.Name.LessThan("B"))));
    }

    [Fact]
    public async Task List_contains_and_string_joins_ignore_case()
    {
        var list = new List<string> { "ADA", "GRACE" };
        string[] array = ["alan"];

        Assert.Equal(["Ada", "grace"], await Names(_db.Customers.Where(c => list.Contains(c.Name))));
        Assert.Equal(["Alan"], await Names(_db.Customers.Where(c => array.Contains(c.Name))));
        // Each order's key becomes "ADA" for Engine and "GRACE" otherwise, and it matches the
        // stored names "Ada" and "grace". The output keeps the stored spelling, so only the keys
        // were compared ignoring case.
        var joined = await _db.Customers
            .Join(_db.Orders, c => c.Name, o => o.Item == "Engine" ? "ADA" : "GRACE", (c, o) => c.Name + ":" + o.Item)
            .OrderBy(x => x).ToListAsync();
        Assert.Equal(["Ada:Engine", "grace:Cards", "grace:Compiler"], joined);
        // With the composite key, orders other than Engine use "-" as the name and match nobody,
        // so only Ada's row joins.
        Assert.Equal(["Ada"], await _db.Customers.Join(_db.Orders, c => new { c.Id, c.Name }, o => new { Id = o.CustomerId, Name = o.Item == "Engine" ? "ADA" : "-" },
            (c, o) => c.Name).ToListAsync());
    }

    [Fact]
    public async Task Join_uppercases_only_the_keys()
    {
        var joined = await _db.Customers.Select(c => new Customer { Name = c.Name, City = c.City })
            .Join(_db.Orders, a => a.Name, o => o.Item == "Engine" ? "ADA" : "-", (a, o) => a.Name + "/" + a.City)
            .ToListAsync();

        // The city appears as "London", not uppercased, even though the projected entity went
        // through the join.
        Assert.Equal(["Ada/London"], joined);
    }

    [Fact]
    public async Task Case_sensitive_property_is_compared_as_is_and_upper_ref_column_is_used()
    {
        // Code is compared as stored, so "AB" matches only grace's exact value.
        Assert.Equal(["grace"], await Names(_db.Customers.Where(c => c.Code == "AB")));
        Assert.Equal(["Ada"], await Names(_db.Customers.Where(c => c.Tag == "marked")));
        // Applying Trim() changes which row matches "marked", so this comparison reads different
        // data from the plain Tag comparison above.
        Assert.Equal(["grace"], await Names(_db.Customers.Where(c => c.Tag!.Trim() == "marked")));
        var code = "Ab";
        // The ValuesVisitor is bound to the case-sensitive Code property and leaves the captured
        // value "Ab" as it is.
        var value = new Briraria.Platform.Storage.EntityFrameworkCore.Query.ValuesVisitor(((DbContext)_db).Model.FindEntityType(typeof(Customer))!.FindProperty(nameof(Customer.Code))!).Visit(((Expression<Func<string>>)(() => code)).Body);
        Assert.Equal("Ab", ((ConstantExpression)value).Value);
    }

    [Fact]
    public async Task Nulls_are_ordered_as_asked()
    {
        Assert.Equal([null, "London", "New York"], await _db.Customers.OrderByNullsFirst(c => c.City).Select(c => c.City).ToListAsync());
        Assert.Equal(["London", "New York", null], await _db.Customers.OrderByNullsLast(c => c.City).Select(c => c.City).ToListAsync());
        // Id > 0 is true for every row, so ThenByNullsFirst alone sets the order: Alan with a null
        // city first, then London (Ada), then New York (grace).
        Assert.Equal(["Alan", "Ada", "grace"], await _db.Customers.OrderBy(c => c.Id > 0)
            .ThenByNullsFirst(c => c.City).Select(c => c.Name).ToListAsync());
    }

    [Fact]
    public async Task Raw_sql_is_queried_by_interface()
    {
        var name = "grace";

        Assert.Equal(["Ada"], await _db.FromSqlRaw<ICustomer>("select * from \"Customers\" where \"City\" = {0}", "London").Select(c => c.Name).ToListAsync());
        Assert.Equal(["grace"], await _db.FromSqlInterpolated<ICustomer>($"select * from \"Customers\" where \"Name\" = {name}").Select(c => c.Name).ToListAsync());

        // A second context maps its Client type to the ICustomer name through a model annotation.
        // It uses its own cache key, so its model is not shared with the shop model.
        await using var other = Host.Start(s => s.AddDbContext(HbmProviderType.PostgreSQL, TestDatabase.ConnectionString("case_insensitive_clients"),
            typeof(OtherShopDb), typeof(OtherShopDb), (_, o) => o.UseModelCacheKeyGenerator(() => "clients"),
            m => m.Entity<Client>().Metadata.Model.SetAnnotation(typeof(ICustomer).FullName!, typeof(Client).FullName)));
        var clients = await other.Recreate<OtherShopDb>();
        clients.Add(new Client { Name = "Barbara" });
        await clients.SaveChangesAsync();
        // Querying by ICustomer resolves to Client through that annotation, so the row comes back
        // as a Client.
        Assert.Equal("Barbara", Assert.IsType<Client>(Assert.Single(await clients.FromSqlRaw<ICustomer>("select * from \"Client\"").ToListAsync())).Name);
    }

    [Theory]
    [InlineData(HbmProviderType.SqlServer, "Server=localhost,1;Database=none;User Id=sa;Password=x;TrustServerCertificate=true")]
    [InlineData(HbmProviderType.Oracle, "User Id=none;Password=x;Data Source=localhost:1/none")]
    public void Other_providers_compare_through_upper(HbmProviderType providerType, string connectionString)
    {
        // These connection strings are never opened, because ToQueryString only generates SQL. The
        // per-provider cache key gives each provider its own model, with City mapped as
        // non-Unicode.
        using var provider = Host.Start(s => s.AddDbContext(providerType, connectionString, typeof(IShopDb), typeof(ShopDb),
            (_, o) => o.UseModelCacheKeyGenerator(() => "ansi" + providerType), m => m.Entity<Customer>().Property(c => c.City).IsUnicode(false)));
        var db = provider.CreateScope().ServiceProvider.GetRequiredService<IShopDb>();

        var sql = db.Customers.Where(c => c.Name == "ada" && c.Code == "Ab" && c.Name.StartsWith("a") && c.Tag == "m").ToQueryString();

        Assert.Contains("UPPER(", sql);
        // Neither the bracketed SQL Server nor the quoted Oracle form of Code may be wrapped in
        // UPPER, because Code is case-sensitive.
        Assert.DoesNotContain("UPPER([c].[Code])", sql);
        Assert.DoesNotContain("UPPER(\"c\".\"Code\")", sql);
        // The Tag comparison reads the TagUpper column instead of wrapping Tag in UPPER.
        Assert.Contains("TagUpper", sql);
        // When the constant is on the left of LessThan, the constant is the operand wrapped in
        // UPPER.
        Assert.Contains("UPPER('B') <", db.Customers.Where(c => "B".LessThan(c.City)).ToQueryString());
    }
}
