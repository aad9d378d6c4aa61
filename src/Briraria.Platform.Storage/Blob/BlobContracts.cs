using Briraria.Platform.Storage.Blob.BlobUris;
using Briraria.Platform.Storage.Blob.HandleSources;

namespace Briraria.Platform.Storage.Blob;

/// <summary>Reads and writes blob data wherever a <see cref="BlobUri"/> points.</summary>
public interface IBlobApi
{
    Task<Stream> LoadAsync(BlobUri uri, CancellationToken cancellationToken);

    Task SaveAsync(BlobUri uri, Stream stream, CancellationToken cancellationToken);
}

/// <summary>Marks a business blob API that stores handles in their own columns (the fallback of the more specific ones).</summary>
public interface IDefaultBusinessBlobApi : IBusinessBlobApi
{
}

/// <summary>Uploads the handles whose source is a <typeparamref name="T"/>.</summary>
public interface IBlobUploaderService<T> : IBlobUploaderService where T : class, IHandleSource
{
}
