/*
 * Blob upload contract: a service reports whether it handles a given Handle, and uploads a list of
 * BlobInfo within a middleware context.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.Storage.Blob;

public enum FileToUploadSaveOrder
{
    BeforeDataSave,
    AfterDataSave
}

public interface IBlobUploaderService
{
    bool IsSupported(Handle handle);
    Task UploadAsync(IList<BlobInfo> blobInfos,
                     MiddlewareContextBase middlewareContext);
}
