/*
 * Extension methods over all registered blob services pick the one service responsible for an
 * interface name and path, and forward blob-info and null-handle calls to it.
 * GetLoadSupportedService is the shared selector, and the forwarding methods call it with required
 * set. As a result, a missing service raises StorageException instead of returning null. Default
 * save support is decided by a vote across services.
 */
using Briraria.Platform.Common.Extensions;
using Briraria.Platform.Storage.Blob.BlobUris;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Middleware;
using Briraria.Platform.Storage.Properties;

namespace Briraria.Platform.Storage.Blob;

public static class BlBlobApiCollectionExtensions
{
    public static bool IsDefaultSaveSupported(
        this IEnumerable<IBusinessBlobApi> businessBlobApis,
        Type? entityType,
        string path
    )
    {
        // True only if at least one service says true and none says false, and null answers
        // abstain. For example, true plus null gives true, true plus false gives false, and all
        // null gives false.
        return businessBlobApis.Any(s => s.IsDefaultSaveSupported(entityType, path) == true)
               && !businessBlobApis.Any(s => s.IsDefaultSaveSupported(entityType, path) == false);
    }

    public static IBusinessBlobApi? GetLoadSupportedService(
        this IEnumerable<IBusinessBlobApi> businessBlobApis,
        string entityInterfaceName,
        string path,
        bool required = false
    )
    {
        var servicesWithWorker = businessBlobApis
            .Where(b => b.IsLoadSupportedByService(entityInterfaceName, path))
            .ToList();

        switch (servicesWithWorker.Count)
        {
            case 0:
                // Zero matches throw only when required; otherwise the caller gets null.
                if (required)
                    throw new StorageException(Resources.BusinessBlobApiNotFound.F(nameof(IBusinessBlobApi), entityInterfaceName, path));
                return null;
            case 1:
                return servicesWithWorker[0];
        }

        // With two or more matches, non-default services take precedence. Exactly one non-default
        // match is returned, two or more throw, and none means only default services match, so the
        // first match in enumeration order is returned.
        var defaultWorkerList = servicesWithWorker.Where(a => a is not IDefaultBusinessBlobApi).ToList();

        switch (defaultWorkerList.Count)
        {
            case > 1:
                throw new Exception("Ambigious call between BusinessBlobApis");
            case 0:
                // only default apis work with it: any of them will do
                return servicesWithWorker[0];
            default:
                return defaultWorkerList[0];
        }
    }

    public static async Task<BlobInfo> GetBlobInfoAsync(this IEnumerable<IBusinessBlobApi> businessBlobApis, BlobLoadClientHandle clientHandle, IMiddlewareContext middlewareContext)
    {
        var entityInterfaceName = clientHandle.InterfaceName;
        var path = clientHandle.Path;
        return await businessBlobApis.GetLoadSupportedService(entityInterfaceName, path, true).GetBlobInfoAsync(clientHandle, middlewareContext);
    }
    
    public static bool IsNullHandle(this IEnumerable<IBusinessBlobApi> businessBlobApis, object? entity, string entityInterfaceName, string path)
    {
        var apiService = businessBlobApis.GetLoadSupportedService(entityInterfaceName, path, true);
        return apiService.IsNullHandle(entity, entityInterfaceName, path);
    }
    
    public static async Task<BlobInfo> GetBlobInfoAsync(this IEnumerable<IBusinessBlobApi> businessBlobApis, Handle handle, IMiddlewareContext middlewareContext)
    {
        // A Handle's Root serves as the interface name for the service lookup, where a client
        // handle uses InterfaceName.
        var entityInterfaceName = handle.Root;
        var path = handle.Path;
        return await businessBlobApis.GetLoadSupportedService(entityInterfaceName, path, true).GetBlobInfoAsync(handle, middlewareContext);
    }

    public static async Task<IReadOnlyList<BlobInfo>> GetBlobInfos(
        this IEnumerable<IBusinessBlobApi> businessBlobApis,
        IReadOnlyList<Handle>? handles,
        IMiddlewareContext middlewareContext
    )
    {
        // A null list gives an empty result instead of throwing. Otherwise results keep the order
        // of the handles and are fetched one at a time, each awaited before the next.
        if (handles is null)
            return Array.Empty<BlobInfo>();

        var blobInfos = new BlobInfo[handles.Count];
        for (var i = 0; i < handles.Count; i++)
        {
            blobInfos[i] = await businessBlobApis.GetBlobInfoAsync(handles[i], middlewareContext);
        }

        return blobInfos;
    }
    
    public static async Task<IReadOnlyList<BlobInfo>> GetBlobInfos(
        this IEnumerable<IBusinessBlobApi> businessBlobApis,
        IMiddlewareContext middlewareContext
    )
    {
        // Takes the handles from the middleware context, so if GetHandles returns null the result
        // is empty.
        return await businessBlobApis.GetBlobInfos(middlewareContext.GetHandles(), middlewareContext);
    }
}
