/*
 * Tests blob columns that are filled through handles during the save of a mutation context.
 * ShopBlobApi declares four customer properties as blob paths. Each test gets a fresh service
 * provider with that API, a recreated and seeded database, and one scope whose context makes the
 * changes. Stored values are checked through a new scope's context so they come from the database
 * rather than from tracked entities. Further tests cover the file blob API, a DB blob address for
 * a missing table, client handle serialization and download tokens.
 */
using System.Text;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Blob.BlobUris;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Briraria.Platform.Storage.Tests;

/// <summary>Stores customers' photos and notes in their own columns.</summary>
public class ShopBlobApi : BaseDefaultBusinessBlobApi
{
    /// <summary>
    /// A static constructor runs once, before the first ShopBlobApi is created, so every instance
    /// sees these registrations.
    /// </summary>
    static ShopBlobApi()
    {
        AddSupportedTypeAndPath(typeof(ICustomer), nameof(Customer.Photo));
        AddSupportedTypeAndPath(typeof(ICustomer), nameof(Customer.Notes));
        AddSupportedTypeAndPath(typeof(ICustomer), nameof(Customer.Profile));
        AddSupportedTypeAndPath(typeof(ICustomer), nameof(Customer.Card));
    }
}

/// <summary>J19, J20: blobs written during the mutation pipeline, read back, download tokens.</summary>
public class BlobTests : IAsyncLifetime
{
    private ServiceProvider _provider = null!;
    private IServiceScope _scope = null!;
    private IShopDb _db = null!;

    public async Task InitializeAsync()
    {
        // "blobs" is the same database name passed to TestDatabase.ConnectionString in the file
        // API test.
        _provider = MiddlewareTests.Start("blobs", s => s.AddScoped<IBusinessBlobApi, ShopBlobApi>());
        await (await _provider.Recreate<IShopDb>()).Seed();
        _scope = _provider.CreateScope();
        _db = _scope.ServiceProvider.GetRequiredService<IShopDb>();
    }

    public async Task DisposeAsync()
    {
        _scope.Dispose();
        await _provider.DisposeAsync();
    }

    [Fact]
    public async Task Handles_are_written_with_the_save_and_read_back()
    {
        var ada = await _db.Customers.SingleAsync(c => c.Name == "Ada");
        var context = new MutationContext();
        // Both sources use the same mutation context, which is later passed to SaveChangesAsync so
        // the handles are written with that save.
        ada.PhotoHandle.SetSource(new MemoryStream([1, 2, 3]), context);
        ada.NotesHandle.SetSource(new MemoryStream(Encoding.UTF8.GetBytes("likes engines")), context);
        ada.City = "Cambridge";

        await _db.SaveChangesAsync(_scope.ServiceProvider, context);

        // A new scope gives a separate context, so the assertions read what was stored rather than
        // the values held on the tracked entity.
        var read = _provider.CreateScope().ServiceProvider.GetRequiredService<IShopDb>();
        var stored = await read.Customers.SingleAsync(c => c.Name == "Ada");
        Assert.Equal([1, 2, 3], stored.Photo!);
        Assert.Equal(("likes engines", "Cambridge"), (stored.Notes!, stored.City!));
        var accessor = _scope.ServiceProvider.GetRequiredService<IHandleStreamAccessor>();
        // The accessor gets a context whose Db is the reading context, so the stream is loaded
        // through it.
        var stream = await accessor.GetStreamAsync(stored.NotesHandle, new MutationContext { Db = read });
        Assert.Equal("likes engines", new StreamReader(stream).ReadToEnd());
    }

    [Fact]
    public async Task Json_and_xml_handles_round_trip_through_their_column_types()
    {
        var ada = await _db.Customers.SingleAsync(c => c.Name == "Ada");
        var context = new MutationContext();
        ada.ProfileHandle.SetSource(new MemoryStream(Encoding.UTF8.GetBytes("{\"likes\": \"engines\"}")), context);
        ada.CardHandle.SetSource(new MemoryStream(Encoding.UTF8.GetBytes("<card>Ada</card>")), context);

        await _db.SaveChangesAsync(_scope.ServiceProvider, context);

        var stored = await _provider.CreateScope().ServiceProvider.GetRequiredService<IShopDb>().Customers.SingleAsync(c => c.Name == "Ada");
        Assert.Equal(("{\"likes\": \"engines\"}", "<card>Ada</card>"), (stored.Profile!, stored.Card!));
    }

    [Fact]
    public async Task A_handle_set_from_another_rows_handle_takes_its_bytes()
    {
        var ada = await _db.Customers.SingleAsync(c => c.Name == "Ada");
        var grace = await _db.Customers.SingleAsync(c => c.Name == "grace");
        // The photo is first saved with a plain save, so the source handle points at stored bytes.
        ada.Photo = [4, 5, 6];
        await _db.SaveChangesAsync();
        var context = new MutationContext();
        // The source is another row's handle rather than a stream, and the save copies Ada's bytes
        // into grace's column.
        grace.PhotoHandle.SetSource(ada.PhotoHandle, context);

        await _db.SaveChangesAsync(_scope.ServiceProvider, context);

        var stored = await _provider.CreateScope().ServiceProvider.GetRequiredService<IShopDb>().Customers.SingleAsync(c => c.Name == "grace");
        Assert.Equal([4, 5, 6], stored.Photo!);
    }

    [Fact]
    public async Task A_source_over_the_allowed_length_is_refused()
    {
        var grace = await _db.Customers.SingleAsync(c => c.Name == "grace");
        var context = new MutationContext();
        var handle = grace.PhotoHandle;
        // The checker allows up to 4 bytes and throws with the length in its message above that.
        handle.SetStreamLengthChecker((length, _) => length > 4 ? throw new StorageException($"{length} bytes is too long") : Task.CompletedTask);
        var compressed = new MemoryStream();
        // leaveOpen keeps the compressed stream usable after the gzip stream is disposed, and
        // disposing it flushes the ten compressed zero bytes.
        using (var gzip = new System.IO.Compression.GZipStream(compressed, System.IO.Compression.CompressionMode.Compress, true)) gzip.Write(new byte[10]);
        compressed.Position = 0;
        handle.SetSource(new System.IO.Compression.GZipStream(compressed, System.IO.Compression.CompressionMode.Decompress), context); // read once, length unknown

        var error = await Assert.ThrowsAsync<StorageException>(() => _db.SaveChangesAsync(_scope.ServiceProvider, context));

        // The decompressed length is 10, which exceeds the 4-byte limit, so the checker's message
        // names 10.
        Assert.Equal("10 bytes is too long", error.Message);
    }

    [Fact]
    public async Task Files_are_written_and_read_through_the_blob_api()
    {
        var api = _scope.ServiceProvider.GetRequiredService<IBlobApi>();
        // A new GUID gives each run its own file under the temp folder.
        var uri = new FileSystemUri(Path.Combine(Path.GetTempPath(), "backend_blobs", Guid.NewGuid() + ".bin"));

        await api.SaveAsync(uri, new MemoryStream([9, 8, 7]), default);
        using var read = new MemoryStream();
        await (await api.LoadAsync(uri, default)).CopyToAsync(read);

        Assert.Equal([9, 8, 7], read.ToArray());

        // The table does not exist, so both load and save must fail with the PostgreSQL error, and
        // the connection must be closed afterwards in both cases.
        var missing = new DbUri("NoSuchTable", "Data", "bytea", ["Id"], [1L], BlobType.Blob, null!) { Connection = new Npgsql.NpgsqlConnection(TestDatabase.ConnectionString("blobs")) };
        await Assert.ThrowsAsync<Npgsql.PostgresException>(() => api.LoadAsync(missing, default));
        await Assert.ThrowsAsync<Npgsql.PostgresException>(() => api.SaveAsync(missing, new MemoryStream([1]), default));
        Assert.Equal(System.Data.ConnectionState.Closed, missing.Connection.State);
    }

    [Fact]
    public void Client_handles_and_download_tokens_round_trip()
    {
        var handle = new BlobLoadClientHandle { InterfaceName = nameof(ICustomer), Path = "Photo", PKValues = [42L], JsonWebToken = "t" };
        var copy = BlobLoadClientHandle.Deserialize(handle.Serialize());
        var tokens = _scope.ServiceProvider.GetRequiredService<BlobApiJsonWebToken>();
        var token = tokens.GenerateToken();

        Assert.Equal((nameof(ICustomer), "Photo", 42L), (copy.InterfaceName, copy.Path, (long)copy.PKValues.Single()));
        Assert.True(tokens.ValidateToken(token));
        // Replacing the last two characters with "BB" when the second-last is 'A', otherwise with
        // "AA", makes that character differ from the original, so the token is always altered.
        Assert.False(tokens.ValidateToken(token[..^2] + (token[^2] == 'A' ? "BB" : "AA")));
        Assert.False(tokens.ValidateToken("not.a.token"));
        Assert.False(tokens.ValidateToken(""));
        // Two instances of the same API are registered, and a lookup for the photo path still
        // yields a service.
        Assert.NotNull(new IBusinessBlobApi[] { new ShopBlobApi(), new ShopBlobApi() }.GetLoadSupportedService(nameof(ICustomer), "Photo", true));
    }
}
