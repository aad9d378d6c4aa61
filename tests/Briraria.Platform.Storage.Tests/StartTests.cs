/*
 * Starts service providers with AddDbContext and its variants and checks what the registered
 * contexts do. This covers round trips, separate databases and models per context, pooling,
 * options read from a ContextOptions object, provider naming, column types per provider, option
 * builders, the logging interceptor and the retrying execution strategy with its error mapping.
 * PostgreSQL tests use their own database names. SqlServer and Oracle get connection strings that
 * reach no server, and only their models are read. PrefixNameCustomizer and ListLoggerProvider
 * support the option and logging tests.
 */
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.EntityFrameworkCore.Interceptors;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using Xunit;

namespace Briraria.Platform.Storage.Tests;

/// <summary>J1, J2, J3, J23, J24: a context registered by AddDbContext, its options, naming, interceptors and retries.</summary>
public class StartTests
{
    [Fact]
    public async Task Rows_round_trip_on_PostgreSql()
    {
        await using var provider = Host.StartShop("start_roundtrip");
        var db = await provider.Recreate<IShopDb>();
        await db.Seed();

        var names = await db.Customers.OrderBy(c => c.Name).Select(c => c.Name + ":" + c.Orders.Count).ToListAsync();

        // The seed gives Ada two orders, Alan none and grace one. The expected order puts
        // lowercase "grace" after the capitalised names.
        Assert.Equal(["Ada:2", "Alan:0", "grace:1"], names);
    }

    [Fact]
    public async Task Two_contexts_keep_their_own_database_and_model()
    {
        // The model action renames the Customer table only for OtherShopDb. Because it is a
        // separate context type with its own database, the two models and connections stay apart.
        await using var provider = Host.Start(s => s
            .AddDbContext(HbmProviderType.PostgreSQL, TestDatabase.ConnectionString("start_first"), typeof(IShopDb), typeof(ShopDb))
            .AddDbContext(HbmProviderType.PostgreSQL, TestDatabase.ConnectionString("start_second"), typeof(OtherShopDb), typeof(OtherShopDb),
                modelAction: m => m.Entity<Customer>().ToTable("Clients")));
        var first = await provider.Recreate<IShopDb>();
        var second = await provider.Recreate<OtherShopDb>();
        await first.Seed();

        Assert.Equal("Customers", first.Model.FindEntityType(typeof(Customer))!.GetTableName());
        Assert.Equal("Clients", second.Model.FindEntityType(typeof(Customer))!.GetTableName());
        Assert.Equal("start_second", second.Database.GetDbConnection().Database);
        Assert.Equal(3, await first.Customers.CountAsync());
        // Only the first context was seeded, so the second database has no customers.
        Assert.Equal(0, await second.Customers.CountAsync());
    }

    [Fact]
    public async Task Pool_and_settings_registrations_give_working_contexts()
    {
        await using var pooled = Host.Start(s => s.AddDbContextPool(HbmProviderType.PostgreSQL,
            TestDatabase.ConnectionString("start_pool"), typeof(IShopDb), typeof(ShopDb)));
        await (await pooled.Recreate<IShopDb>()).Seed();
        // The second provider reads start_poolas seeded through the pooled registration. Here the
        // types are resolved from assembly-qualified names, and CommandTimeout 77 is expected on
        // the context.
        await using var configured = Host.Start(s => s.AddDbContext(new ContextOptions
        {
            ProviderType = HbmProviderType.PostgreSQL,
            ConnectionString = TestDatabase.ConnectionString("start_pool"),
            InterfaceTypeName = typeof(IShopDb).AssemblyQualifiedName!,
            ImplementationTypeName = typeof(ShopDb).AssemblyQualifiedName!,
            CommandTimeout = 77,
        }));
        var db = configured.CreateScope().ServiceProvider.GetRequiredService<IShopDb>();

        Assert.Equal(3, await db.Customers.CountAsync());
        Assert.Equal(77, db.Database.GetCommandTimeout());
    }

    [Fact]
    public async Task Provider_naming_lowers_names_and_shortens_long_ones_by_hash()
    {
        // "Order_" plus 50 characters makes a 56-character table name. It is kept whole, only
        // lowered, while the index and foreign key names derived from it are replaced.
        var longName = "Order_" + new string('x', 50);
        await using var provider = Host.StartShop("start_naming", (_, o) => o.UseProviderNaming(),
            m => { m.Entity<Order>().ToTable(longName); m.Entity<Client>().ToView("ClientView"); });
        var db = await provider.Recreate<IShopDb>();
        await db.Seed();
        var order = db.Model.FindEntityType(typeof(Order))!;

        Assert.Equal(longName.ToLowerInvariant(), order.GetTableName());
        Assert.Equal("customerid", order.FindProperty(nameof(Order.CustomerId))!.GetColumnName());
        Assert.Equal("name", db.Model.FindEntityType(typeof(Client))!.FindProperty(nameof(Client.Name))!.GetColumnName(StoreObjectIdentifier.View("clientview")));
        // A short index name is kept in readable form, only lowered.
        Assert.Equal("ix_customers_name", db.Model.FindEntityType(typeof(Customer))!.GetIndexes().Single().GetDatabaseName());
        // The order's index and foreign key names are replaced by a prefix and 32 hexadecimal
        // characters.
        Assert.Matches("^ix_[0-9a-f]{32}$", order.GetIndexes().Single().GetDatabaseName());
        Assert.Matches("^fk_[0-9a-f]{32}$", order.GetForeignKeys().Single().GetConstraintName());
        await using var connection = new NpgsqlConnection(TestDatabase.ConnectionString("start_naming"));
        await connection.OpenAsync();
        // pg_tables lists tables only, so the ClientView view is not among them.
        var tables = await new NpgsqlCommand("select string_agg(tablename, ',' order by tablename) from pg_tables where schemaname = 'public'", connection).ExecuteScalarAsync();
        Assert.Equal("customers," + longName.ToLowerInvariant(), tables);
    }

    [Theory]
    [InlineData(HbmProviderType.PostgreSQL, "numeric(12,2)", "character varying(20)", "timestamp with time zone")]
    [InlineData(HbmProviderType.SqlServer, "decimal(12,2)", "varchar(20)", "datetime2")]
    [InlineData(HbmProviderType.Oracle, "NUMBER(12,2)", "VARCHAR2(20)", "TIMESTAMP(7)")]
    public void Column_types_follow_the_data_type_per_provider(HbmProviderType providerType, string currency, string ansiString, string ticks)
    {
        var connectionString = providerType switch
        {
            HbmProviderType.SqlServer => "Server=localhost,1;Database=none;User Id=sa;Password=x;TrustServerCertificate=true",
            HbmProviderType.Oracle => "User Id=none;Password=x;Data Source=localhost:1/none",
            _ => TestDatabase.ConnectionString("none")
        };
        // The cache key includes the provider, so each theory row builds its own model instead of
        // reusing another row's.
        using var provider = Host.Start(s => s.AddDbContext(providerType, connectionString, typeof(IShopDb), typeof(ShopDb),
            (_, o) => o.UseModelCacheKeyGenerator(() => "column types " + providerType), m =>
            {
                // The expected types show 12 and 2 becoming precision and scale, and 20 becoming
                // the length of the ANSI string. Ticks accuracy gives the date the finest stored
                // form, such as TIMESTAMP(7) on Oracle.
                m.Entity<Order>().Property(o => o.Price).Build(null!, providerType, DataType.Currency, new string[4], false, 0, 12, 2, false, true, true, HbmTimezoneType.Utc, HbmAccuracyType.Seconds);
                m.Entity<Order>().Property(o => o.Item).Build(null!, providerType, DataType.AnsiString, new string[4], false, 20, 0, 0, false, true, true, HbmTimezoneType.Utc, HbmAccuracyType.Seconds);
                m.Entity<Order>().Property(o => o.PlacedAt).Build(null!, providerType, DataType.DateTime, new string[4], false, 0, 0, 0, false, true, true, HbmTimezoneType.Utc, HbmAccuracyType.Ticks);
            }));
        var order = provider.CreateScope().ServiceProvider.GetRequiredService<IShopDb>().Model.FindEntityType(typeof(Order))!;

        Assert.Equal((currency, ansiString, ticks), (order.FindProperty(nameof(Order.Price))!.GetColumnType(), order.FindProperty(nameof(Order.Item))!.GetColumnType(),
            order.FindProperty(nameof(Order.PlacedAt))!.GetColumnType()));
    }

    [Fact]
    public async Task Option_builders_take_effect_in_the_context()
    {
        await using var connection = new NpgsqlConnection(TestDatabase.ConnectionString("start_options_other"));
        await using var provider = Host.StartShop("start_options", (_, o) => o
            .UseNameCustomizer<PrefixNameCustomizer>()
            .UseServicesAction(s => s.AddSingleton(new Uri("urn:added-by-services-action")))
            .UseConnection(connection));
        var db = await provider.Recreate<IShopDb>();

        // PrefixNameCustomizer turns Customers into shop_Customers.
        Assert.Equal("shop_Customers", db.GetTableName(typeof(Customer)));
        Assert.Equal("urn:added-by-services-action", db.GetService<Uri>().OriginalString);
        Assert.Same(connection, db.Database.GetDbConnection());
        Assert.Equal(0, await db.Customers.CountAsync());
    }

    [Fact]
    public async Task A_services_action_alone_gets_its_own_services()
    {
        await using var plain = Host.StartShop("start_services");
        // Building the plain context's model first means a second provider over the same database
        // could pick up that setup. The assertion shows the services-action context gets its own
        // Uri registration.
        _ = plain.CreateScope().ServiceProvider.GetRequiredService<IShopDb>().Model;
        await using var provider = Host.StartShop("start_services", (_, o) => o.UseServicesAction(s => s.AddSingleton(new Uri("urn:services-only"))));

        var db = provider.CreateScope().ServiceProvider.GetRequiredService<IShopDb>();

        Assert.Equal("urn:services-only", db.GetService<Uri>().OriginalString);
    }

    [Fact]
    public async Task Sensitive_log_interceptor_writes_parameters_and_rows()
    {
        var log = new ListLoggerProvider();
        await using var provider = Host.Start(s =>
        {
            s.AddLogging(b => b.AddProvider(log).SetMinimumLevel(LogLevel.Information));
            s.AddDbContext(HbmProviderType.PostgreSQL, TestDatabase.ConnectionString("start_roundtrip_log"), typeof(IShopDb), typeof(ShopDb));
        });
        var db = await provider.Recreate<IShopDb>();
        await db.Seed();
        var city = "London";

        // The captured variable turns city into a query parameter. The log is expected to show its
        // quoted value, the returned row and LoggingRowCount=1.
        await db.Customers.Where(c => c.City == city).Select(c => c.Name).ToListAsync();

        Assert.Contains(log.Messages, m => m.Contains("'London'") && m.Contains("Ada") && m.Contains("LoggingRowCount=1"));
        await db.Database.ExecuteSqlRawAsync("update \"Customers\" set \"City\" = 'Paris' where \"City\" is not null");
        // Two seeded customers have a City, so the raw update reports two rows changed.
        Assert.Contains(log.Messages, m => m.Contains("Results=[2]") && m.Contains("'Paris'"));
    }

    [Fact]
    public async Task Retrying_strategy_retries_a_dropped_connection_and_maps_other_errors()
    {
        await using var provider = Host.StartShop("start_retry");
        var db = await provider.Recreate<IShopDb>();
        var attempts = 0;

        // The first attempt kills its own server session, so its next statement fails on a dropped
        // connection. The strategy retries, and the second attempt returns 42, which gives (42,
        // 2).
        var result = await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await db.Database.OpenConnectionAsync();
            try
            {
                if (++attempts == 1)
                    await db.Database.ExecuteSqlRawAsync("select pg_terminate_backend(pg_backend_pid())");
                return await db.Database.SqlQueryRaw<int>("select 42 as \"Value\"").SingleAsync();
            }
            finally
            {
                // Closing in finally means every attempt opens a fresh connection instead of
                // reusing the dead one.
                await db.Database.CloseConnectionAsync();
            }
        });

        Assert.Equal((42, 2), (result, attempts));
        attempts = 0;
        // A one-second timeout against pg_sleep(3) forces a timeout. It is mapped to
        // CommandTimeoutException and not retried, so attempts stays 1.
        db.Database.SetCommandTimeout(1);
        await Assert.ThrowsAsync<CommandTimeoutException>(() => db.Database.CreateExecutionStrategy().ExecuteAsync(() =>
            ++attempts > 0 ? db.Database.SqlQueryRaw<int>("select 1 as \"Value\" from pg_sleep(3)").ToListAsync() : null!));
        Assert.Equal(1, attempts);
        db.Database.SetCommandTimeout(null);
        db.Customers.Add(new Customer { Id = 1, Name = "Ada" });
        await db.SaveChangesAsync();
        // Clearing the tracker lets the second entity with Id 1 be added. The duplicate then
        // reaches the database, whose unique violation is mapped to UniqueKeyConstraintException.
        db.ChangeTracker.Clear();
        db.Customers.Add(new Customer { Id = 1, Name = "Ada" });
        await Assert.ThrowsAsync<UniqueKeyConstraintException>(() => db.SaveChangesAsync());
    }
}

/// <summary>A host's name customizer: prefixes the tables.</summary>
public class PrefixNameCustomizer : Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure.INameCustomizer
{
    public void Customize(ModelBuilder modelBuilder, DbContext context)
    {
        // Only tables named Customers or Orders are renamed; other tables keep their names.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(e => e.GetTableName() is "Customers" or "Orders"))
            entityType.SetTableName(Customize(HbmProviderType.PostgreSQL, entityType.GetTableName()!));
    }

    /// <summary>
    /// The prefix is the same for every provider, which is ignored.
    /// </summary>
    public string Customize(HbmProviderType providerType, string name) => "shop_" + name;
}

/// <summary>Collects what the library logs.</summary>
public sealed class ListLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// Every logger created by this provider appends to this one list.
    /// </summary>
    public List<string> Messages { get; } = [];

    public ILogger CreateLogger(string categoryName) => new ListLogger(this);

    public void Dispose() { }

    private sealed class ListLogger(ListLoggerProvider owner) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Every level is accepted here; level filtering is left to the logging setup, such as
        /// SetMinimumLevel.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The list is locked because loggers can be called from several threads at once.
            lock (owner.Messages) owner.Messages.Add(formatter(state, exception));
        }
    }
}
