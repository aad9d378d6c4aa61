using Briraria.Platform.Storage.Blob.BlobUris;

namespace Briraria.Platform.Storage.Blob.HandleSources;

/// <summary>A handle's new data given as a stream.</summary>
public class StreamSource(Stream value) : IHandleSource<Stream>
{
    public Stream Value { get; } = value;
    public long? Length { get; set; } = value.CanSeek ? value.Length : null;
    public string MimeType { get; set; }
}

/// <summary>A handle's new data copied from where a blob URI points.</summary>
public class BlobUriSource(BlobUri value) : IHandleSource<BlobUri>
{
    public BlobUri Value { get; } = value;
    public long? Length { get; set; }
    public string MimeType { get; set; }
}

/// <summary>A handle's new data copied from another handle.</summary>
public class HandleSource(Handle value) : IHandleSource<Handle>
{
    public Handle Value { get; } = value;
    public long? Length { get; set; }
    public string MimeType { get; set; }
}
