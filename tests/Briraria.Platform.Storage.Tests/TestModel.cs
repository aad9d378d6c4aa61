/*
 * Defines the shop model and host helpers that the storage tests run against. ShopDb maps Customer
 * and Order, registers key-record table shapes through ConfigureTvp, and adds JSON and XML column
 * setup only when the provider is Npgsql. Host builds a service provider with a context registered
 * by interface, Recreate drops and recreates that context's database, and Seed fills it with three
 * customers and three orders. Tests call them in that order: StartShop, Recreate, then Seed.
 */
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;
using Briraria.Platform.Storage.ColumnType;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage.Tests;

public interface IShopDb : IDbContext
{
    DbSet<Customer> Customers { get; }
    DbSet<Order> Orders { get; }
}

public class ShopDb : DbContext, IShopDb
{
    public ShopDb(DbContextOptions<ShopDb> options) : base(options) { }

    /// <summary>
    /// Protected constructor taking untyped options lets OtherShopDb reuse this model with its own
    /// DbContextOptions&lt;OtherShopDb&gt;.
    /// </summary>
    protected ShopDb(DbContextOptions options) : base(options) { }

    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Order> Orders => Set<Order>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Customer>().HasIndex(c => c.Name);
        modelBuilder.Entity<Customer>().Property(c => c.Name).HasMaxLength(20);
        modelBuilder.Entity<Customer>().Property(c => c.Code).CaseSensitive();
        modelBuilder.Entity<Order>().Property(o => o.Price).HasPrecision(10, 2);
        modelBuilder.Entity<Customer>().Property(c => c.Tag).UpperPropertyRef(nameof(Customer.TagUpper));
        // Model annotation keyed by the ICustomer interface's full name, with the Customer class's
        // full name as its value.
        modelBuilder.Model.SetAnnotation(typeof(ICustomer).FullName!, typeof(Customer).FullName);
        // Profile and Card get JSON and XML column setup only on Npgsql, so other providers keep
        // the plain string mapping.
        if (Database.IsNpgsql())
        {
            modelBuilder.Entity<Customer>().Property(c => c.Profile).Build(null!, HbmProviderType.Npgsql, DataType.Json, new string[4], false, 0, 0, 0, false, false, true, HbmTimezoneType.Utc, HbmAccuracyType.Seconds);
            modelBuilder.Entity<Customer>().Property(c => c.Card).Build(null!, HbmProviderType.Npgsql, DataType.Xml, new string[4], false, 0, 0, 0, false, false, true, HbmTimezoneType.Utc, HbmAccuracyType.Seconds);
        }
        // Key-record shapes registered here are long, (long, long), Guid and (long, double), and
        // they match the KeyRecord types TvpTests queries through AsQueryable.
        modelBuilder.ConfigureTvp<long>().ConfigureTvp<long, long>().ConfigureTvp<Guid>().ConfigureTvp<long, double>();
    }
}

/// <summary>A second context type with the same model, for tests that need two registrations.</summary>
public class OtherShopDb(DbContextOptions<OtherShopDb> options) : ShopDb(options);

public interface ICustomer
{
    string Name { get; }
}

public class Customer : ICustomer, IKeyedEntity
{
    object[] IKeyedEntity.KeyValues => [Id];
    /// <summary>
    /// Reads and writes properties by name via reflection. An unknown name makes GetProperty return
    /// null, so the access throws NullReferenceException.
    /// </summary>
    object IKeyedEntity.this[string name] { get => GetType().GetProperty(name)!.GetValue(this)!; set => GetType().GetProperty(name)!.SetValue(this, value); }
    Type IKeyedEntity.GetMainInterface() => typeof(ICustomer);

    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? City { get; set; }
    public string? Code { get; set; }
    public string? Tag { get; set; }
    public string? TagUpper { get; set; }
    public byte[]? Photo { get; set; }
    public string? Notes { get; set; }
    public string? Profile { get; set; }
    public string? Card { get; set; }
    /// <summary>
    /// Each handle is built fresh on every read and carries this entity plus the property name and
    /// ICustomer type.
    /// </summary>
    public Blob.BlobHandle PhotoHandle => new(nameof(Photo), typeof(ICustomer), nameof(Photo), typeof(ICustomer), nameof(Photo), this);
    public Blob.ClobHandle NotesHandle => new(nameof(Notes), typeof(ICustomer), nameof(Notes), typeof(ICustomer), nameof(Notes), this);
    public Blob.JsonHandle ProfileHandle => new(nameof(Profile), typeof(ICustomer), nameof(Profile), typeof(ICustomer), nameof(Profile), this);
    public Blob.XmlHandle CardHandle => new(nameof(Card), typeof(ICustomer), nameof(Card), typeof(ICustomer), nameof(Card), this);
    public List<Order> Orders { get; set; } = [];
}

/// <summary>Another class behind <see cref="ICustomer"/>, for a context whose model maps the interface to it.</summary>
public class Client : ICustomer
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
}

public interface IOrder
{
    bool Paid { get; }
}

public class Order : IOrder
{
    public long Id { get; set; }
    public long CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public string Item { get; set; } = "";
    public decimal Price { get; set; }
    public bool Paid { get; set; }
    public DateTime? PlacedAt { get; set; }
    public TimeSpan? Duration { get; set; }
    public Guid Ref { get; set; }
    public OrderKind Kind { get; set; }
    public double Weight { get; set; }
    public byte[]? Data { get; set; }
}

public enum OrderKind { Retail, Wholesale }

/// <summary>Registers contexts the way a host does and gives each test a fresh database.</summary>
public static class Host
{
    /// <summary>
    /// Logging and options are added before the caller's registrations, so the register callback
    /// sees them already in the collection.
    /// </summary>
    public static ServiceProvider Start(Action<IServiceCollection> register)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddOptions();
        register(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Registers IShopDb to ShopDb on PostgreSQL against the named test database. The optional
    /// options and model callbacks are passed through unchanged.
    /// </summary>
    public static ServiceProvider StartShop(string database, Action<IServiceProvider, DbContextOptionsBuilder>? options = null,
        Action<ModelBuilder>? model = null) =>
        Start(s => s.AddDbContext(HbmProviderType.PostgreSQL, TestDatabase.ConnectionString(database), typeof(IShopDb),
            typeof(ShopDb), options, model));

    /// <summary>
    /// The context is resolved from a new scope, then the database is deleted and created again, so
    /// each call starts from an empty schema.
    /// </summary>
    public static async Task<T> Recreate<T>(this IServiceProvider provider) where T : IDbContext
    {
        var db = provider.CreateScope().ServiceProvider.GetRequiredService<T>();
        await db.Database.EnsureDeletedAsync();
        await db.Database.EnsureCreatedAsync();
        if (db.Database.IsNpgsql())
        {
            // Creates the TVP types from the Sql folder copied next to the test binaries.
            // ReloadTypesAsync then makes Npgsql learn those new types on the connection it has
            // opened.
            await db.Database.ExecuteSqlRawAsync(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Sql", "npgsql-tvp-types.sql")));
            await db.Database.OpenConnectionAsync();
            await ((Npgsql.NpgsqlConnection)db.Database.GetDbConnection()).ReloadTypesAsync();
            await db.Database.CloseConnectionAsync();
        }
        return db;
    }

    /// <summary>
    /// TvpTests expects Ada, grace and Alan to receive ids 1, 2 and 3, and Engine, Cards and
    /// Compiler to receive order ids 1, 2 and 3. Code values Ab and AB differ only in letter case.
    /// </summary>
    public static async Task Seed(this IShopDb db)
    {
        db.Customers.AddRange(
            new Customer { Name = "Ada", City = "London", Code = "Ab", Tag = "x", TagUpper = "MARKED", Orders = [
                new Order { Item = "Engine", Price = 10, Paid = true, PlacedAt = new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc), Duration = TimeSpan.FromHours(2), Ref = Guid.Parse("11111111-1111-1111-1111-111111111111"), Kind = OrderKind.Wholesale, Weight = 1.5, Data = [1, 2] },
                new Order { Item = "Cards", Price = 2, Weight = 0.1 }] },
            new Customer { Name = "grace", City = "New York", Code = "AB", Tag = "Marked", TagUpper = "OTHER", Orders = [new Order { Item = "Compiler", Price = 5, Paid = true, PlacedAt = new DateTime(2025, 6, 1, 0, 0, 0, DateTimeKind.Utc), Weight = 3 }] },
            new Customer { Name = "Alan", City = null });
        await db.SaveChangesAsync();
        // Clearing the tracker makes later queries read rows back from the database instead of
        // reusing the instances just saved.
        db.ChangeTracker.Clear();
    }
}
