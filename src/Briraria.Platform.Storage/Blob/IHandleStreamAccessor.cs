/*
 * Opens a read stream for a blob Handle asynchronously, using the middleware context passed with
 * it.
 */
using System.IO;
using Briraria.Platform.Common;
using System.Threading.Tasks;
using Microsoft.Extensions.Primitives;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.Storage.Blob;

public interface IHandleStreamAccessor
{
    Task<Stream> GetStreamAsync(Handle handle,
        IMiddlewareContext contextBase);
}
