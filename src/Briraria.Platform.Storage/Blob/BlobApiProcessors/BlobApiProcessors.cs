/*
 * Routes blob reads and writes by the kind of BlobUri. BlobApi switches on the URI's runtime type
 * and asks the factory for the matching BlobApiProcessor<TUri>, which the factory resolves from
 * the service provider. File and HTTP processors do the I/O themselves. Database URIs go through a
 * wrapper that picks a keyed processor by the namespace of the URI's connection type. A processor
 * has to be registered for each URI type, and for DbUri one per provider key, or the lookup
 * throws.
 */
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.Blob.BlobUris;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage.Blob.BlobApiProcessors;

/// <summary>Reads and writes the blobs of one kind of URI.</summary>
public abstract class BlobApiProcessor<TUri> where TUri : BlobUri
{
    public abstract Task<Stream> LoadAsync(TUri uri, CancellationToken cancellationToken);

    public abstract Task SaveAsync(TUri uri, Stream stream, CancellationToken cancellationToken);
}

/// <summary>Finds the processor of a kind of URI.</summary>
public interface IBlobApiProcessorFactory
{
    BlobApiProcessor<TUri> GetProcessor<TUri>() where TUri : BlobUri;
}

/// <summary>The processors registered for each kind of URI.</summary>
public class BlobApiProcessorFactory(IServiceProvider serviceProvider) : IBlobApiProcessorFactory
{
    /// <summary>
    /// GetRequiredService throws InvalidOperationException, rather than returning null, when
    /// nothing is registered for TUri.
    /// </summary>
    public BlobApiProcessor<TUri> GetProcessor<TUri>() where TUri : BlobUri =>
        serviceProvider.GetRequiredService<BlobApiProcessor<TUri>>();
}

/// <summary>Hands each URI to the processor of its kind.</summary>
public class BlobApi(IBlobApiProcessorFactory factory) : IBlobApi
{
    /// <summary>
    /// A null uri matches no type pattern and ends in the discard arm, which throws
    /// NotSupportedException with a null message; so does any other BlobUri subclass.
    /// </summary>
    public Task<Stream> LoadAsync(BlobUri uri, CancellationToken cancellationToken) => uri switch
    {
        DbUri db => factory.GetProcessor<DbUri>().LoadAsync(db, cancellationToken),
        FileSystemUri file => factory.GetProcessor<FileSystemUri>().LoadAsync(file, cancellationToken),
        HttpWebUri web => factory.GetProcessor<HttpWebUri>().LoadAsync(web, cancellationToken),
        _ => throw new NotSupportedException(uri?.GetType().FullName),
    };

    public Task SaveAsync(BlobUri uri, Stream stream, CancellationToken cancellationToken) => uri switch
    {
        DbUri db => factory.GetProcessor<DbUri>().SaveAsync(db, stream, cancellationToken),
        FileSystemUri file => factory.GetProcessor<FileSystemUri>().SaveAsync(file, stream, cancellationToken),
        HttpWebUri web => factory.GetProcessor<HttpWebUri>().SaveAsync(web, stream, cancellationToken),
        _ => throw new NotSupportedException(uri?.GetType().FullName),
    };
}

/// <summary>Files: read as they are, written whole (folders created).</summary>
public class BlobApiFileSystemProcessor : BlobApiProcessor<FileSystemUri>
{
    /// <summary>
    /// The stream is open on the file and now belongs to the caller, who must dispose it; a missing
    /// file throws at once, not when the task is awaited.
    /// </summary>
    public override Task<Stream> LoadAsync(FileSystemUri uri, CancellationToken cancellationToken) =>
        Task.FromResult<Stream>(File.OpenRead(uri.Path));

    public override async Task SaveAsync(FileSystemUri uri, Stream stream, CancellationToken cancellationToken)
    {
        // GetFullPath comes first so that a bare name like "data.bin" resolves to a directory, the
        // working one; GetDirectoryName("data.bin") alone gives an empty string, which
        // CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(uri.Path))!);
        // File.Create truncates an existing file, and the copy starts at the source stream's
        // current position.
        await using var file = File.Create(uri.Path);
        await stream.CopyToAsync(file, cancellationToken);
    }
}

/// <summary>HTTP resources: GET to read, PUT (POST for a new one) to write.</summary>
public class BlobApiHttpWebProcessor(IHttpClientFactory httpClientFactory) : BlobApiProcessor<HttpWebUri>
{
    public override async Task<Stream> LoadAsync(HttpWebUri uri, CancellationToken cancellationToken)
    {
        // The response is not disposed here, because the returned stream reads from its content;
        // EnsureSuccessStatusCode throws HttpRequestException for a non-2xx status before any
        // stream is handed out.
        var response = await httpClientFactory.CreateClient().GetAsync(uri.Uri, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStreamAsync(cancellationToken);
    }

    public override async Task SaveAsync(HttpWebUri uri, Stream stream, CancellationToken cancellationToken)
    {
        // StreamContent sends from the stream's current position, and disposing the request
        // disposes its content, which also disposes the caller's stream.
        using var request = new HttpRequestMessage(uri.CreateNewOnSave ? HttpMethod.Post : HttpMethod.Put, uri.Uri)
        {
            Content = new StreamContent(stream),
        };
        using var response = await httpClientFactory.CreateClient().SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }
}

/// <summary>Database URIs: the processor of the provider of the URI's connection.</summary>
public class BlobApiDbProcessorWrapper(IServiceProvider serviceProvider) : BlobApiProcessor<DbUri>
{
    /// <summary>
    /// The key comes from the connection's namespace: an NpgsqlConnection gives "Npgsql", which
    /// maps to HbmProviderType.Npgsql, the same value as PostgreSQL. A null Connection yields a
    /// null namespace, which falls to the last arm and throws.
    /// </summary>
    private BlobApiProcessor<DbUri> For(DbUri uri) => serviceProvider.GetRequiredKeyedService<BlobApiProcessor<DbUri>>(
        uri.Connection?.GetType().Namespace switch
        {
            "Npgsql" => HbmProviderType.Npgsql,
            "Oracle.ManagedDataAccess.Client" => HbmProviderType.OracleDataAccess,
            "Microsoft.Data.SqlClient" or "System.Data.SqlClient" => HbmProviderType.SqlClient,
            var other => throw new NotSupportedException($"No blob processor for connections of '{other}'."),
        });

    /// <summary>
    /// The processor is resolved again on every call and is not cached.
    /// </summary>
    public override Task<Stream> LoadAsync(DbUri uri, CancellationToken cancellationToken) => For(uri).LoadAsync(uri, cancellationToken);

    public override Task SaveAsync(DbUri uri, Stream stream, CancellationToken cancellationToken) => For(uri).SaveAsync(uri, stream, cancellationToken);
}
