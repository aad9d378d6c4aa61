/*
 * Keeps one registry, shared by every subclass, of the interface names and property paths that
 * subclasses declare through AddSupportedTypeAndPath. Both the load check and the default-save
 * check look up that registry. For blob info, a client handle is turned into a Handle through the
 * overridable GetHandle, whose base version returns null. The handle's concrete type then picks
 * the content type, and its URI is built from the context's database.
 */
using Briraria.Platform.Storage.Blob.BlobUris;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.Storage.Blob;

public abstract class BaseDefaultBusinessBlobApi : BaseBusinessBlobApi, IDefaultBusinessBlobApi
{
    /// <summary>
    /// This is static, so every subclass writes into the same map. Keys are the simple Type.Name,
    /// so two interfaces with the same name in different namespaces share one entry.
    /// </summary>
    private static Dictionary<string, HashSet<string>> _supportedInterfaceTypesAndPaths = new();
    
    private static string GetEntityAsKey(Type entityInterfaceType)
    {
        return entityInterfaceType.Name;
    }
    
    /// <summary>
    /// If the same path is registered twice, the HashSet keeps only one copy.
    /// </summary>
    protected static void AddSupportedTypeAndPath(Type entity, string pathToProperty)
    {
        if (_supportedInterfaceTypesAndPaths.ContainsKey(GetEntityAsKey(entity)))
        {
            _supportedInterfaceTypesAndPaths[GetEntityAsKey(entity)].Add(pathToProperty);
            return;
        }

        var paths = new HashSet<string> { pathToProperty };
        _supportedInterfaceTypesAndPaths.Add(GetEntityAsKey(entity), paths);
    }
    
    private bool WorksWith(string interfaceName, string path)
    {
        return _supportedInterfaceTypesAndPaths.TryGetValue(interfaceName, out var supportedPaths) && 
               supportedPaths.Contains(path);
    }

    public override bool IsLoadSupportedByService(string interfaceName, string path)
    {
        return WorksWith(interfaceName, path);
    }

    /// <summary>
    /// Unsupported pairs return null rather than false, and supported pairs return true.
    /// </summary>
    public override bool? IsDefaultSaveSupported(string interfaceName, string path)
    {
        if (!WorksWith(interfaceName, path))
        {
            return null;
        }
        return true;
    }
    
    public override async Task<BlobInfo?> GetBlobInfoAsync(BlobLoadClientHandle clientHandle, IMiddlewareContext middlewareContext)
    {
        var handle = await GetHandle(clientHandle, middlewareContext);
        return await GetBlobInfoAsync(handle, middlewareContext);
    }
    
    public override Task<BlobInfo?> GetBlobInfoAsync(Handle handle, IMiddlewareContext middlewareContext)
    {
        // Any handle type not listed here falls back to application/octet-stream.
        var contentType = handle switch
        {
            BlobHandle => "application/octet-stream",
            ClobHandle => "text/plain",
            XmlHandle => "text/xml",
            JsonHandle => "application/json",
            _ => "application/octet-stream"
        };
        
        BlobUri newUri = handle.CreateUri(middlewareContext.Db!);
        newUri.CreateNewOnSave = false;

        return Task.FromResult(
            new BlobInfo(handle)
            {
                Uri = newUri,
                ContentType = contentType,
                SaveOrder = FileToUploadSaveOrder.AfterDataSave,
            }
        )!;
    }

    protected virtual Task<Handle> GetHandle(BlobLoadClientHandle clientHandle, IMiddlewareContext middlewareContext)
    {
        return Task.FromResult((Handle)null);
    }
}
