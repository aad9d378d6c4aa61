// A host's part, no more: register a context of its own on PostgreSQL, create its schema, save rows, read them back.
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

// The builder parses the variable's connection string and replaces only the database name, so the
// example uses its own database on that server; without the variable it stops at once.
var connectionString = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("BACKEND_TEST_PG")
    ?? throw new InvalidOperationException("Set BACKEND_TEST_PG (bash example/run starts PostgreSQL and sets it)."))
{
    Database = "backend_example"
}.ConnectionString;

var services = new ServiceCollection();
services.AddLogging();
// Registers the context under its interface IShopDb with ShopDb as the implementation; everything
// later asks only for IShopDb.
services.AddDbContext(HbmProviderType.PostgreSQL, connectionString, typeof(IShopDb), typeof(ShopDb));
await using var provider = services.BuildServiceProvider();

await using (var scope = provider.CreateAsyncScope())
{
    var db = scope.ServiceProvider.GetRequiredService<IShopDb>();
    // EnsureCreated does nothing for a database that already exists, so dropping it first makes
    // every run start from the current model with no old rows.
    await db.Database.EnsureDeletedAsync();
    await db.Database.EnsureCreatedAsync();

    db.Customers.Add(new Customer
    {
        Name = "Ada",
        Orders = [new Order { Item = "Analytical engine", Quantity = 1 }, new Order { Item = "Punched cards", Quantity = 500 }]
    });
    db.Customers.Add(new Customer { Name = "Grace", Orders = [new Order { Item = "Compiler", Quantity = 2 }] });
    // Orders are added through their customer's Orders list, so one save inserts two customers and
    // three orders and fills each CustomerId from its parent.
    await db.SaveChangesAsync();
}

await using (var scope = provider.CreateAsyncScope())
{
    var db = scope.ServiceProvider.GetRequiredService<IShopDb>();
    // Include loads the orders in the same query; without it Orders stays empty. Output: "Ada: 1 x
    // Analytical engine", "Ada: 500 x Punched cards", "Grace: 2 x Compiler".
    foreach (var customer in await db.Customers.Include(c => c.Orders).OrderBy(c => c.Name).ToListAsync())
        foreach (var order in customer.Orders.OrderBy(o => o.Item))
            Console.WriteLine($"{customer.Name}: {order.Quantity} x {order.Item}");
}

public interface IShopDb : IDbContext
{
    DbSet<Customer> Customers { get; }
}

public class ShopDb(DbContextOptions<ShopDb> options) : DbContext(options), IShopDb
{
    public DbSet<Customer> Customers => Set<Customer>();
}

public class Customer
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public List<Order> Orders { get; set; } = [];
}

public class Order
{
    public long Id { get; set; }
    /// <summary>
    /// The name follows the convention of Customer's key name plus Id, so EF Core takes it as the
    /// foreign key of Customer.Orders.
    /// </summary>
    public long CustomerId { get; set; }
    public string Item { get; set; } = "";
    public int Quantity { get; set; }
}
