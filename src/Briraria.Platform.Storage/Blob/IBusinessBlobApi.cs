/*
 * Queries blob support and metadata for entities. Each support check has one overload keyed by
 * entity Type and one keyed by interface name, both with a property path. Blob info can be fetched
 * from either a client load handle or a Handle.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics.CodeAnalysis;
using System.Security.Claims;
using Briraria.Platform.Storage.Attributes;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.Storage.Blob;

public interface IBusinessBlobApi
{
    bool IsLoadSupportedByService(Type entityType, string path);
    bool IsLoadSupportedByService(string interfaceName, string path);
    /// <summary>
    /// The result is nullable, so callers must handle null as a third answer besides true and
    /// false.
    /// </summary>
    bool? IsDefaultSaveSupported(Type entityType, string path);
    bool? IsDefaultSaveSupported(string interfaceName, string path);
    bool IsNullHandle(object entity, string interfaceName, string path);
    Task<BlobInfo> GetBlobInfoAsync(BlobLoadClientHandle clientHandle, IMiddlewareContext middlewareContext);
    Task<BlobInfo> GetBlobInfoAsync(Handle handle, IMiddlewareContext middlewareContext);
}
