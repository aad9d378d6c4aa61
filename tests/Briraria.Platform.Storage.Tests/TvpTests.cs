/*
 * Checks that key lists are sent as one table-valued parameter and joined on the server. xUnit
 * runs InitializeAsync before each test, which recreates and seeds a PostgreSQL database named
 * tvp, and the first three tests query it. The SQL Server and Oracle tests build contexts aimed at
 * no running server. They only inspect the parameter objects the ITvpParameterFactory creates and
 * the SQL text from ToQueryString, so nothing is executed there.
 */
using System.Data;
using System.Globalization;
using Microsoft.Extensions.Caching.Memory;
using System.Data.Common;
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.EntityFrameworkCore.Oracle.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Oracle.ManagedDataAccess.Client;
using Oracle.EntityFrameworkCore.Infrastructure;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.Extensions;
using Briraria.Platform.Storage.EntityFrameworkCore.Oracle.Extensions;
using Xunit;

namespace Briraria.Platform.Storage.Tests;

/// <summary>J9: key lists sent as one table-valued parameter and joined on the server.</summary>
public class TvpTests : IAsyncLifetime
{
    private ServiceProvider _provider = null!;
    private IShopDb _db = null!;

    public async Task InitializeAsync()
    {
        _provider = Host.StartShop("tvp");
        _db = await _provider.Recreate<IShopDb>();
        await _db.Seed();
    }

    public async Task DisposeAsync() => await _provider.DisposeAsync();

    [Fact]
    public async Task Key_lists_are_joined_on_the_server()
    {
        // Key 99 matches no customer. The key query still returns all three values, while the join
        // below keeps only ids 1 (Ada) and 3 (Alan).
        KeyRecord<long>[] keys = [new(1), new(3), new(99)];

        Assert.Equal([1L, 3L, 99L], await _db.AsQueryable(keys).Select(k => k.Item1).OrderBy(i => i).ToListAsync());
        var keyQuery = _db.AsQueryable(keys);
        // An empty key array still yields a valid query, and joining on it returns no customers.
        var emptyQuery = _db.AsQueryable(Array.Empty<KeyRecord<long>>());
        Assert.Equal(["Ada", "Alan"], await _db.Customers.Where(c => keyQuery.Any(k => k.Item1 == c.Id))
            .OrderBy(c => c.Name).Select(c => c.Name).ToListAsync());
        Assert.Empty(await _db.Customers.Where(c => emptyQuery.Any(k => k.Item1 == c.Id)).ToListAsync());
    }

    [Fact]
    public async Task Two_column_and_guid_keys_are_joined()
    {
        // Pairs are (CustomerId, order Id). (1,1) is Engine, (2,2) matches nothing because order 2
        // belongs to customer 1, and (2,3) is Compiler.
        KeyRecord<long, long>[] pairs = [new(1, 1), new(2, 2), new(2, 3)];
        var pairQuery = _db.AsQueryable(pairs);
        // This Guid is the Ref that Seed gives the Engine order only.
        var guidQuery = _db.AsQueryable(new[] { new KeyRecord<Guid>(Guid.Parse("11111111-1111-1111-1111-111111111111")) });

        Assert.Equal(["Compiler", "Engine"], await _db.Orders.Where(o => pairQuery.Any(k => k.Item1 == o.CustomerId && k.Item2 == o.Id))
            .OrderBy(o => o.Item).Select(o => o.Item).ToListAsync());
        Assert.Equal(["Engine"], await _db.Orders.Where(o => guidQuery.Any(k => k.Item1 == o.Ref))
            .Select(o => o.Item).ToListAsync());
    }

    [Fact]
    public async Task FindCollection_loads_entities_by_keys()
    {
        // Each inner array is one entity's key values, so [2] and [3] load grace and Alan.
        Assert.Equal(["Alan", "grace"], await _db.FindCollection<Customer>([[2L], [3L]]).OrderBy(c => c.Name).Select(c => c.Name).ToListAsync());
        // The non-generic overload takes the entity type at runtime and int keys, and it still
        // finds the two customers.
        Assert.Equal(2, await _db.FindCollection(typeof(Customer), new[] { 2, 3 }).CountAsync());
    }

    /// <summary>
    /// Both connection strings point at port 1 with no server behind them. They are only enough to
    /// register a provider, and no test here opens them.
    /// </summary>
    private const string SqlServer = "Server=localhost,1;Database=none;User Id=sa;Password=x;TrustServerCertificate=true";
    private const string Oracle = "User Id=none;Password=x;Data Source=localhost:1/none";

    /// <summary>
    /// Resolves a context for the given provider and ignores the service-provider argument of the
    /// options callback.
    /// </summary>
    private static IShopDb Registered(HbmProviderType providerType, string connectionString, Action<DbContextOptionsBuilder>? options = null, Action<ModelBuilder>? model = null)
    {
        var db = Host.Start(s => s.AddDbContext(providerType, connectionString, typeof(IShopDb), typeof(ShopDb), (_, o) => options?.Invoke(o), model))
            .CreateScope().ServiceProvider.GetRequiredService<IShopDb>();
        // what an Oracle session would answer for NLS_NUMERIC_CHARACTERS (no server runs here)
        db.GetService<IMemoryCache>().Set(("OracleNumberFormatProvider", "NumberFormat"), new NumberFormatInfo { NumberDecimalSeparator = "," }, new MemoryCacheEntryOptions { Size = 1 });
        // The cached format uses a comma separator, which the JSON test sees as 1.5m rendered
        // "1,5". Size is set because a size-limited MemoryCache rejects entries that have none.
        return db;
    }

    [Fact]
    public void Sql_server_sends_a_table_type_with_nulls_as_db_nulls()
    {
        var db = Registered(HbmProviderType.SqlServer, SqlServer);
        // With the default SQL Server setup, a (long, long?) record becomes a structured parameter
        // of type dbo.long_long_at whose value is a reader. The null second item reads back as
        // DBNull.
        var parameter = (SqlParameter)db.GetService<ITvpParameterFactory>().Create(new[] { new KeyRecord<long, long?>(1, null) }, "keys");
        var reader = (DbDataReader)parameter.Value;

        Assert.Equal((SqlDbType.Structured, "dbo.long_long_at"), (parameter.SqlDbType, parameter.TypeName));
        Assert.True(reader.Read());
        Assert.Equal((false, true), (reader.IsDBNull(0), reader.IsDBNull(1)));
        // ToQueryString only renders the SQL, so the missing server is never contacted.
        Assert.Contains("SELECT", db.AsQueryable(new[] { new KeyRecord<long>(1) }).ToQueryString());

        // With the DataTable option, the value is a DataTable holding one row per key, here 7 and
        // 8.
        var table = Registered(HbmProviderType.SqlServer, SqlServer, o => new SqlServerDbContextOptionsBuilder(o).AddTvpOperationsSupport(SqlServerTvpType.DataTable))
            .GetService<ITvpParameterFactory>().Create(new[] { new KeyRecord<long>(7), new KeyRecord<long>(8) }, "keys");
        Assert.Equal([7L, 8L], ((DataTable)table.Value!).Rows.Cast<DataRow>().Select(r => (long)r[0]));

        // The interceptor is called directly with null event data. It renames the generated
        // parameter to @tvp_0 in both the command text and the parameter collection.
        var command = new SqlCommand("select * from @p0123456789abcdef01") { Parameters = { new SqlParameter("@p0123456789abcdef01", 1) } };
        new Briraria.Platform.Storage.EntityFrameworkCore.Interceptors.TvpParameterNormalizationInterceptor().ReaderExecuting(command, null!, default);
        Assert.Equal(("select * from @tvp_0", "@tvp_0"), (command.CommandText, command.Parameters[0].ParameterName));
    }

    [Fact]
    public void Oracle_sends_keys_as_xml_json_or_array()
    {
        // The default Oracle form is an XML row set, in which true becomes 1 and the byte array is
        // written as hex text AB01.
        var xml = Registered(HbmProviderType.Oracle, Oracle);
        var xmlParameter = xml.GetService<ITvpParameterFactory>().Create(new[] { new KeyRecord<bool, byte[]>(true, [0xAB, 0x01]) }, "keys");

        Assert.Equal("<ROWSET><ROW><Item1>1</Item1><Item2>AB01</Item2></ROW></ROWSET>", xmlParameter.Value);
        Assert.Contains("XMLTABLE", xml.AsQueryable(new[] { new KeyRecord<long>(1) }).ToQueryString());
        // The model callback adds sbyte records, and the distinct model cache key keeps this model
        // apart from the ones built for the other Oracle contexts. An sbyte column is read as
        // NUMBER(3).
        var signed = Registered(HbmProviderType.Oracle, Oracle, o => o.UseModelCacheKeyGenerator(() => "signed bytes"), m => m.ConfigureTvp<sbyte>());
        Assert.Contains("\"Item1\" NUMBER(3) PATH", signed.AsQueryable(new[] { new KeyRecord<sbyte>(-12) }).ToQueryString());

        var json = Registered(HbmProviderType.Oracle, Oracle, o => new OracleDbContextOptionsBuilder(o).AddTvpOperationsSupport(OracleTvpType.Json));
        var jsonParameter = json.GetService<ITvpParameterFactory>().Create(new[] { new KeyRecord<decimal, DateTime>(1.5m, new DateTime(2024, 1, 2, 3, 4, 5)) }, "keys");
        // Only the start of the JSON is checked. It holds the decimal in the cached comma format
        // and the DateTime with seven fraction digits.
        Assert.StartsWith("""[{"Item1":"1,5","Item2":"2024-01-02 03:04:05.0000000",""", (string)jsonParameter.Value!);

        // In array mode, a Guid key is sent as an Oracle array of type guid_at, and its single
        // element is a KeyRecord<byte[]>.
        var array = Registered(HbmProviderType.Oracle, Oracle, o => new OracleDbContextOptionsBuilder(o).AddTvpOperationsSupport(OracleTvpType.KeyRecordArray));
        var arrayParameter = (OracleParameter)array.GetService<ITvpParameterFactory>().Create(new[] { new KeyRecord<Guid>(Guid.Empty) }, "keys");
        Assert.Equal((OracleDbType.Array, "guid_at"), (arrayParameter.OracleDbType, arrayParameter.UdtTypeName));
        Assert.IsType<KeyRecord<byte[]>>(((object[])arrayParameter.Value).Single());
    }
}
