/*
 * Saves each blob in turn with the stream that the caller put into the handle's StreamSource,
 * passing the middleware context's cancellation token to the base class's SaveAsync.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Briraria.Platform.Storage.Blob.HandleSources;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.Storage.Blob
{
    /// <summary>Uploads handles whose source is a stream set by the caller.</summary>
    public class StreamBlobUploaderService : BlobUploaderServiceBase<StreamSource>
    {
        public StreamBlobUploaderService(IBlobApi blobApi) : base(blobApi)
        {
        }

        public override async Task UploadAsync(IList<BlobInfo> blobInfos, MiddlewareContextBase middlewareContext)
        {
            // Each save is awaited before the next starts, so an exception stops the loop: earlier
            // blobs stay saved and later ones are not attempted.
            foreach (BlobInfo blobInfo in blobInfos)
            {
                await SaveAsync(blobInfo, blobInfo.Handle.GetSource<StreamSource>().Value, middlewareContext.CancellationToken);
            }
        }
    }
}
