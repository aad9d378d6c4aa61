/*
 * Uploads blobs whose handles refer to another handle. Each one is resolved through the business
 * blob APIs to a source URI, and that blob is then copied to the target.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Briraria.Platform.Storage.Blob.HandleSources;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Briraria.Platform.Storage.Blob
{
    public class HandleBlobUploaderService : BlobUploaderServiceBase<HandleSource>
    {
        private readonly IEnumerable<IBusinessBlobApi> _businessBlobApis;

        public HandleBlobUploaderService(
            IEnumerable<IBusinessBlobApi> businessBlobApis,
            IBlobApi blobApi) : base(blobApi)
        {
            _businessBlobApis = businessBlobApis;
        }

        public override async Task UploadAsync(IList<BlobInfo> blobInfos, MiddlewareContextBase middlewareContext)
        {
            foreach (BlobInfo blobInfo in blobInfos)
            {
                var source = blobInfo.Handle.GetSource<HandleSource>();
                // A new context carries over only the user, user data, database, cache and
                // cancellation token.
                var blobInfoResource = await _businessBlobApis.GetBlobInfoAsync(source.Value,
                    new MiddlewareContextBase(middlewareContext.User, middlewareContext.UserData, middlewareContext.Db,
                        middlewareContext.Cache, middlewareContext.CancellationToken));
                // For database URIs, a missing connection is taken from the request's DbContext,
                // so the load uses that connection. A missing transaction is also filled in, so
                // the load runs inside any open transaction. Values that are already set are kept
                // because of ??=.
                if (blobInfoResource.Uri is BlobUris.DbUri dbUri)
                {
                    dbUri.Connection ??= middlewareContext.Db.Database.GetDbConnection();
                    // With no current transaction, Transaction stays null.
                    dbUri.Transaction ??= middlewareContext.Db.Database.CurrentTransaction?.GetDbTransaction();
                }
                await using var stream = await LoadAsync(blobInfoResource.Uri, middlewareContext.CancellationToken);
                await SaveAsync(blobInfo, stream, middlewareContext.CancellationToken);
            }
        }
    }
}
