/*
 * Blob source metadata: a nullable length, a MIME type and, in the generic form, a typed value.
 */
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.Storage.Blob.HandleSources;

public interface IHandleSource
{
    long? Length { get; set; }
    string MimeType { get; set; }
}

public interface IHandleSource<T> : IHandleSource
{
    T Value { get; }
}
