/*
 * Checks that database errors from PostgreSQL, SQL Server and Oracle become the platform's storage
 * exception types, with the constraint name where there is one, whether they come from
 * SaveChangesAsync or from AsStorageException. The PostgreSQL cases run real failing saves and a
 * query against a database that InitializeAsync recreates and seeds. The SQL Server and Oracle
 * cases build provider exceptions through reflection, because their constructors are not public,
 * and map them against the same model. Saving clears tracked entities before each change, so one
 * failed insert does not ride along with the next save.
 */
using System.Reflection;
using Briraria.Platform.Storage.Exceptions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Oracle.ManagedDataAccess.Client;
using Xunit;

namespace Briraria.Platform.Storage.Tests;

/// <summary>J22, J24: provider errors surface as storage exceptions with their constraint.</summary>
public class ExceptionTests : IAsyncLifetime
{
    private Microsoft.Extensions.DependencyInjection.ServiceProvider _provider = null!;
    private IShopDb _db = null!;

    public async Task InitializeAsync()
    {
        _provider = Host.StartShop("exceptions");
        _db = await _provider.Recreate<IShopDb>();
        await _db.Seed();
    }

    public async Task DisposeAsync() => await _provider.DisposeAsync();

    /// <summary>
    /// Runs one change through a save and returns the exception of type T that the save must raise.
    /// Clearing the change tracker first matters: an entity whose save failed stays tracked as
    /// added, so without the clear the second call in a test would fail again on the first call's
    /// row instead of on its own.
    /// </summary>
    private async Task<T> Saving<T>(Action<IShopDb> change) where T : Exception
    {
        _db.ChangeTracker.Clear();
        change(_db);
        return await Assert.ThrowsAsync<T>(() => _db.SaveChangesAsync());
    }

    [Fact]
    public async Task PostgreSql_errors_are_mapped_through_the_retrying_strategy()
    {
        // Reusing Id 1, which the seeding has taken, hits the primary key. UniqueKey is expected
        // to read as the key's property name followed by PK.
        var unique = await Saving<UniqueKeyConstraintException>(db => db.Customers.Add(new Customer { Id = 1, Name = "again" }));
        Assert.Equal("PK_Customers", unique.ConstraintName);
        Assert.Equal("Id PK", unique.UniqueKey);
        // No customer 99 exists, so the order's foreign key fails. The mapped exception must name
        // the generated constraint and resolve a ForeignKey.
        var foreignKey = await Saving<ForeignKeyConstraintException>(db => db.Orders.Add(new Order { CustomerId = 99, Item = "x" }));
        Assert.Equal("FK_Orders_Customers_CustomerId", foreignKey.ConstraintName);
        Assert.NotNull(foreignKey.ForeignKey);
        // This is 21 characters, one more than the character varying(20) column that HelperTests
        // reads for Name.
        await Saving<MaxLengthExceededException>(db => db.Customers.Add(new Customer { Name = new string('x', 21) }));
        // Eleven digits before the decimal point are expected to overflow the numeric type of the
        // Price column.
        await Saving<NumericOverflowException>(db => db.Orders.Add(new Order { CustomerId = 1, Item = "x", Price = 99999999999m }));
        // The null-forgiving operator lets a null Name reach the database, where the non-null
        // column rejects it.
        await Saving<RequiredConstraintException>(db => db.Customers.Add(new Customer { Name = null! }));
        // The token fires after 200 ms while pg_sleep holds the query for five seconds, so
        // cancellation comes first. The column is aliased Value because SqlQueryRaw over a scalar
        // type reads a column of that name.
        using var canceled = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await Assert.ThrowsAsync<CommandCanceledException>(() => _db.Database.SqlQueryRaw<int>("select 1 as \"Value\" from pg_sleep(5)").ToListAsync(canceled.Token));
    }

    [Fact]
    public async Task Unreachable_servers_are_connection_errors()
    {
        // Port 1 on the loopback address is expected to have no listener, so opening fails without
        // reaching any server.
        await using var connection = new Npgsql.NpgsqlConnection("Host=127.0.0.1;Port=1;Username=x;Password=x");

        // ThrowsAnyAsync accepts any subclass of NpgsqlException, whatever exact type the refused
        // connection raises.
        var refused = await Assert.ThrowsAnyAsync<Npgsql.NpgsqlException>(() => connection.OpenAsync());

        Assert.IsType<StorageConnectionException>(refused.AsStorageException(_db.Model));
        // A host-not-found socket error wrapped in NpgsqlException stands for a name lookup
        // failure without doing a lookup. It must map to the same connection exception.
        var unknownHost = new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.HostNotFound);
        Assert.IsType<StorageConnectionException>(new Npgsql.NpgsqlException(unknownHost.Message, unknownHost).AsStorageException(_db.Model));
    }

    /// <summary>
    /// Builds a SqlException carrying one error with the given number and message.
    /// SqlErrorCollection, the SqlError constructor and CreateException are non-public, so each is
    /// reached through reflection. The SqlError constructor is picked by its parameter count of
    /// eight, and First throws if the client library has no such overload.
    /// </summary>
    private static SqlException SqlServerError(int number, string message)
    {
        var errors = (SqlErrorCollection)Activator.CreateInstance(typeof(SqlErrorCollection), true)!;
        var error = typeof(SqlError).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).First(c => c.GetParameters().Length == 8)
            .Invoke([number, (byte)0, (byte)16, "server", message, "", 1, null]);
        typeof(SqlErrorCollection).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(errors, [error]);
        return (SqlException)typeof(SqlException).GetMethod("CreateException", BindingFlags.NonPublic | BindingFlags.Static, [typeof(SqlErrorCollection), typeof(string)])!
            .Invoke(null, [errors, "16.0"])!;
    }

    /// <summary>
    /// Builds an OracleException through its non-public five-parameter constructor, with the number
    /// and message in the positions that constructor takes.
    /// </summary>
    private static OracleException OracleError(int number, string message) =>
        (OracleException)typeof(OracleException).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, [typeof(int), typeof(string), typeof(string), typeof(string), typeof(int)])!
            .Invoke([number, "db", "", message, 0]);

    [Fact]
    public void Sql_server_errors_are_mapped_with_their_constraint()
    {
        var model = _db.Model;

        // This message carries the constraint name in single quotes, and the mapper must take
        // PK_Customers from it.
        var primary = Assert.IsType<UniqueKeyConstraintException>(SqlServerError(2627,
            "Violation of PRIMARY KEY constraint 'PK_Customers'. Cannot insert duplicate key in object 'dbo.Customers'. The duplicate key value is (1).").AsStorageException(model));
        // Here the message names a unique index rather than a constraint, and that index name is
        // what ConstraintName must hold.
        var index = Assert.IsType<UniqueKeyConstraintException>(SqlServerError(2601,
            "Cannot insert duplicate key row in object 'dbo.Customers' with unique index 'IX_Customers_Name'. The duplicate key value is (Ada).").AsStorageException(model));
        // A foreign key message quotes the name in double quotes instead.
        var foreignKey = Assert.IsType<ForeignKeyConstraintException>(SqlServerError(547,
            "The INSERT statement conflicted with the FOREIGN KEY constraint \"FK_Orders_Customers_CustomerId\". The conflict occurred in database \"x\", table \"dbo.Customers\", column 'Id'.").AsStorageException(model));

        Assert.Equal(("PK_Customers", "IX_Customers_Name", "FK_Orders_Customers_CustomerId"), (primary.ConstraintName, index.ConstraintName, foreignKey.ConstraintName));
        Assert.NotNull(primary.UniqueKey);
        // These errors carry no constraint, so only the resulting exception type is checked.
        Assert.IsType<DeadlockException>(SqlServerError(1205, "deadlock").AsStorageException(model));
        Assert.IsType<NumericOverflowException>(SqlServerError(8115, "overflow").AsStorageException(model));
        Assert.IsType<StorageAuthenticationException>(SqlServerError(18456, "Login failed").AsStorageException(model));
    }

    [Fact]
    public void Oracle_errors_are_mapped_with_their_constraint()
    {
        var model = _db.Model;

        // The message qualifies the constraint with its owner, SHOP.PK_Customers. The assertion
        // below requires that owner prefix to be dropped.
        var unique = Assert.IsType<UniqueKeyConstraintException>(OracleError(1, "ORA-00001: unique constraint (SHOP.PK_Customers) violated on table SHOP.CUSTOMERS columns (ID)").AsStorageException(model));
        var foreignKey = Assert.IsType<ForeignKeyConstraintException>(OracleError(2291, "ORA-02291: integrity constraint (SHOP.FK_Orders_Customers_CustomerId) violated - parent key not found").AsStorageException(model));

        Assert.Equal(("PK_Customers", "FK_Orders_Customers_CustomerId"), (unique.ConstraintName, foreignKey.ConstraintName));
        Assert.IsType<RequiredConstraintException>(OracleError(1400, "ORA-01400: cannot insert NULL").AsStorageException(model));
        Assert.IsType<MaxLengthExceededException>(OracleError(12899, "ORA-12899: value too large").AsStorageException(model));
        Assert.IsType<CommandCanceledException>(OracleError(1013, "ORA-01013: user requested cancel").AsStorageException(model));
        // An exception that is already a storage exception comes back as the same instance instead
        // of being wrapped again. The null! only fills the inner-exception parameter.
        var canceled = new CommandCanceledException("canceled", null!);
        Assert.Same(canceled, canceled.AsStorageException(model));
    }
}
