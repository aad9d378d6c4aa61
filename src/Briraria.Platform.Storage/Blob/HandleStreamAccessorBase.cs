/*
 * Opens a read stream for a handle. Business blob APIs resolve the handle into blob info; when
 * that points at a database URI, any missing connection or transaction is taken from the context's
 * database, and the blob API then loads the stream with the context's cancellation token.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Briraria.Platform.Storage.Blob
{
    public class HandleStreamAccessorBase : IHandleStreamAccessor
    {
        private readonly IBlobApi _blobApi;
        private readonly IEnumerable<IBusinessBlobApi> _businessBlobApis;


        public HandleStreamAccessorBase(IBlobApi blobApi, IEnumerable<IBusinessBlobApi> businessBlobApis)
        {
            _blobApi = blobApi;
            _businessBlobApis = businessBlobApis;
        }

        public async Task<Stream> GetStreamAsync(Handle handle, IMiddlewareContext contextBase)
        {
            var blobInfo = await _businessBlobApis.GetBlobInfoAsync(handle, contextBase);
            // Only database URIs need the connection and transaction; other URI kinds pass
            // straight to the loader.
            if (blobInfo.Uri is BlobUris.DbUri dbUri)
            {
                // Reusing the context's connection lets the read see data written through that
                // same connection.
                dbUri.Connection ??= contextBase.Db.Database.GetDbConnection();
                // Without an active transaction this stays null; with one, the load joins it, so
                // uncommitted changes from the same unit of work are visible.
                dbUri.Transaction ??= contextBase.Db.Database.CurrentTransaction?.GetDbTransaction();
            }
            return await _blobApi.LoadAsync(blobInfo.Uri, contextBase.CancellationToken);
        }
    }
}
