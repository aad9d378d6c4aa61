/*
 * Exercises the platform helpers one by one: context metadata lookups against a recreated and
 * seeded PostgreSQL database, the DbLock advisory lock, the value serializers, keyed service
 * registration, connection strings read from configuration, and the assembly reference and loading
 * providers. Each test builds its own host or service collection, so the tests share no state.
 */
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.KeyedServices;
using Briraria.Platform.Storage.Threading;
using Briraria.Platform.Storage.Utilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Xunit;
using MsDependencyInjection = Microsoft.Extensions.DependencyInjection.ServiceCollectionContainerBuilderExtensions;

namespace Briraria.Platform.Storage.Tests;

/// <summary>J21, J25, J27: context helpers, the database lock and the utilities.</summary>
public class HelperTests
{
    [Fact]
    public async Task Context_helpers_answer_for_a_registered_context()
    {
        // the "ConnectionString" annotation lives in the model, cached per context type: a model of its own
        await using var provider = Host.StartShop("helpers", (_, o) => o.UseModelCacheKeyGenerator(() => "helpers"));
        var db = await provider.Recreate<IShopDb>();
        await db.Seed();

        // The tuple checks table, schema, column name and column type in one assertion. No schema
        // is expected, and Name is a twenty-character varying column.
        Assert.Equal(("Customers", null, "Name", "character varying(20)"), (db.GetTableName(typeof(Customer)), db.GetSchema(typeof(Customer)),
            db.GetColumnName(typeof(Customer), nameof(Customer.Name)), db.GetColumnType(typeof(Customer), nameof(Customer.Name))));
        Assert.Equal(["Id", "City"], db.GetColumnNames(typeof(Customer), ["Id", "City"]));
        // The connection string must come back exactly as the host was given it.
        Assert.Equal((HbmProviderType.PostgreSQL, TestDatabase.ConnectionString("helpers")), (db.GetProviderType(), db.GetConnectionString()));
        // Asking by the interface resolves the mapped class, and Create builds an instance of that
        // class.
        Assert.Equal(typeof(Customer), db.GetEntityType(typeof(ICustomer)).ClrType);
        Assert.IsType<Customer>(db.Create(typeof(ICustomer)));
        // In turns each input value into a predicate through the given factory and keeps rows that
        // match one of them. The lowercase inputs are expected to find the capitalised names.
        Assert.Equal(["Ada", "Alan"], await db.Customers.In(["ada", "alan"], (string n) => c => c.Name == n).OrderBy(c => c.Name).Select(c => c.Name).ToListAsync());
        Assert.Equal(3, await db.Customers.OfType<ICustomer>(db).CountAsync());
    }

    [Fact]
    public async Task Lock_is_held_by_the_transaction_that_took_it()
    {
        await using var provider = Host.StartShop("helpers_lock");
        var db = await provider.Recreate<IShopDb>();
        // The script is read from the test output folder and prepares what DbLock needs on this
        // database.
        await db.Database.ExecuteSqlRawAsync(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Sql", "npgsql-lock-object.sql")));
        await using var other = new NpgsqlConnection(TestDatabase.ConnectionString("helpers_lock"));
        await other.OpenAsync();
        // A second session probes the same key. pg_try_advisory_xact_lock returns false while
        // another session holds the lock, and true once it is free.
        var tryLock = new NpgsqlCommand("select pg_try_advisory_xact_lock(hashtext('orders'))", other);

        // The user transaction is opened inside the execution strategy, which a retrying strategy
        // requires.
        await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var transaction = await db.Database.BeginTransactionAsync();
            Assert.True(await DbLock.GetAsync(db.Database, "orders"));
            // While the transaction that took the lock is open, the other session cannot get it.
            Assert.Equal(false, await tryLock.ExecuteScalarAsync());
            await transaction.CommitAsync();
        });

        // Commit ends the transaction, which releases a transaction-level advisory lock, so the
        // probe now succeeds.
        Assert.Equal(true, await tryLock.ExecuteScalarAsync());
    }

    [Fact]
    public void Serializers_round_trip()
    {
        // The values include the | and = characters and a null, and the serialization must carry
        // all of them through.
        object[] values = [1L, "a|b=c", null!, true, new Guid("22222222-2222-2222-2222-222222222222")];
        Assert.Equal(values, SimpleTypeSerializer.Deserialize(SimpleTypeSerializer.Serialize(values)));
        Assert.Equal("x=|y", StringEscaper.Decode(StringEscaper.Encode("x=|y")));
        // The encoded form holds no | character, only its escape.
        Assert.DoesNotContain("|", StringEscaper.Encode("x=|y"));
    }

    [Fact]
    public void Keyed_services_configuration_and_assemblies_are_resolved()
    {
        var services = new Microsoft.Extensions.DependencyInjection.ServiceCollection();
        // The platform's own keyed registration, called by its full name because the Microsoft
        // extensions have methods of the same name.
        KeyedServices.ServiceCollectionExtensions.AddKeyedSingleton<IDisposable, MemoryStream>(services, "memory");
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IConfiguration>(services,
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Main"] = "Host=db" }).Build());
        var provider = MsDependencyInjection.BuildServiceProvider(services);

        Assert.NotNull(KeyedServices.ServiceProviderExtensions.GetKeyedService<IDisposable>(provider, "memory"));
        // An unregistered key gives null instead of an exception.
        Assert.Null(KeyedServices.ServiceProviderExtensions.GetKeyedService<IDisposable>(provider, "other"));
        // FromConfigurationByName returns a function that reads ConnectionStrings:Main from the
        // provider's IConfiguration.
        Assert.Equal("Host=db", ConnectionStringFunc.FromConfigurationByName("Main")(provider));
        Assert.Contains(typeof(DbContext).Assembly.Location, new PlatformReferencesProvider().GetReferences());
        // Loads the xunit assembly by file path and expects the same assembly identity back.
        var loaded = new FileAssemblyProvider(NullLogger<FileAssemblyProvider>.Instance).LoadAssemblyFrom(typeof(Xunit.FactAttribute).Assembly.Location);
        Assert.Equal(typeof(Xunit.FactAttribute).Assembly.FullName, loaded.FullName);
    }
}
