/*
 * Uploads blobs whose handles point at an existing blob URI, copying each source blob to its
 * target one at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Briraria.Platform.Common.Extensions;
using Briraria.Platform.Storage.Blob.HandleSources;
using Briraria.Platform.Storage.Middleware;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage.Blob
{
    public class BlobUriBlobUploaderService : BlobUploaderServiceBase<BlobUriSource>
    {

        public BlobUriBlobUploaderService(IBlobApi blobApi) : base(blobApi)
        {
        }

        public override async Task UploadAsync(IList<BlobInfo> blobInfos, MiddlewareContextBase middlewareContext)
        {
            foreach (BlobInfo blobInfo in blobInfos)
            {
                // Assumes IsSupported passed: without a BlobUriSource, Value is read on null.
                var source = blobInfo.Handle.GetSource<BlobUriSource>().Value;
                // Each source stream is disposed after its own save.
                await using var stream = await LoadAsync(source, middlewareContext.CancellationToken);
                await SaveAsync(blobInfo, stream, middlewareContext.CancellationToken);
            }
        }
    }
}
