/*
 * Base blob service whose capability answers are keyed by interface name and path. The Type
 * overloads walk an entity type's implemented interfaces and defer to the virtual string
 * overloads, which derived classes override. By default every answer declines: no load support, no
 * save opinion, null blob info, and no null handles.
 */
using System;
using System.Threading.Tasks;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.Storage.Blob;

public abstract class BaseBusinessBlobApi : IBusinessBlobApi
{
    public bool IsLoadSupportedByService(Type entityType, string path)
    {
        // Returns true as soon as any implemented interface is supported; a type with no
        // interfaces yields false.
        foreach (var interfaceType in entityType.GetInterfaces())
        {
            if (IsLoadSupportedByService(interfaceType.Name, path))
                return true;
        }
        return false;
    }

    public bool? IsDefaultSaveSupported(Type entityType, string path)
    {
        // The first non-null answer in GetInterfaces order wins, so an earlier true or false hides
        // later ones; null means no interface had an opinion.
        foreach (var interfaceType in entityType.GetInterfaces())
        {
            var isDefaultSaveSupported = IsDefaultSaveSupported(interfaceType.Name, path);
            if (isDefaultSaveSupported != null)
            {
                return isDefaultSaveSupported;
            }
        }
        return null;
    }

    public virtual bool IsLoadSupportedByService(string interfaceName, string path)
    {
        return false;
    }

    public virtual bool? IsDefaultSaveSupported(string interfaceName, string path)
    {
        return null;
    }
    
    public virtual async Task<BlobInfo?> GetBlobInfoAsync(BlobLoadClientHandle clientHandle, IMiddlewareContext middlewareContext)
    {
        await Task.CompletedTask;
        return null;
    }
    
    public virtual async Task<BlobInfo?> GetBlobInfoAsync(Handle handle, IMiddlewareContext middlewareContext)
    {
        await Task.CompletedTask;
        return null;
    }

    public virtual bool IsNullHandle(object? entity, string interfaceName, string path)
    {
        return false;
    }
}
