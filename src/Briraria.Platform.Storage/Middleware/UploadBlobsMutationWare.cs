/*
 * Uploads the files behind modified blob handles of a mutation, in two passes: files stored before
 * the data is saved and files stored after. For each pass it asks the business blob APIs for a
 * BlobInfo for each modified handle and keeps those with the matching save order. It binds
 * database-backed targets to the current connection and transaction, groups the infos by the
 * handle's source type, and hands each group to the IBlobUploaderService registered for that type.
 */
using Briraria.Platform.Middleware;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Blob.BlobUris;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage.Middleware;

/// <summary> Запись файлов в хранилище блобов </summary>
/// <inheritdoc />
public class UploadBlobsMutationWare : IMiddleware<MutationContext>
{
    private readonly IBusinessBlobApi[] _businessBlobApis;

    private IServiceProvider _serviceProvider;

    public UploadBlobsMutationWare(
        IEnumerable<IBusinessBlobApi> businessBlobApis, IServiceProvider serviceProvider)
    {
        // Reuses the array when the container already supplies one; otherwise the sequence is
        // materialized once.
        _businessBlobApis = businessBlobApis as IBusinessBlobApi[] ?? businessBlobApis.ToArray();
        _serviceProvider = serviceProvider;
    }

    /// <inheritdoc />
    public async Task InvokeAsync(MutationContext context, Delegate<MutationContext> next)
    {
        // Before-save uploads happen ahead of next, so a failing upload stops the mutation before
        // the data is written.
        var blobInfosBeforeSave = await GetBlobInfosByHandleSourceType(FileToUploadSaveOrder.BeforeDataSave, context);
        await UploadBlobInfos(blobInfosBeforeSave, context);

        await next(context);

        // Handles uploaded in the first pass were reset, so only handles still modified are
        // considered, and their BlobInfo is fetched again for this pass.
        var blobInfosAfterSave = await GetBlobInfosByHandleSourceType(FileToUploadSaveOrder.AfterDataSave, context);
        await UploadBlobInfos(blobInfosAfterSave, context);
    }

    private static void SetTransactionIfNeeded(BlobInfo blobInfo, IMiddlewareContext middlewareContext)
    {
        // Only DbUri targets are tied to the database; other URIs pass through untouched.
        if (blobInfo.Uri is DbUri dbHandle)
        {
            dbHandle.Connection = middlewareContext.Db.Database.GetDbConnection();

            // A database-backed blob needs an open transaction, so this middleware must run inside
            // one, for example after TransactionWare in the pipeline; otherwise it throws.
            if (middlewareContext.Db.Database.CurrentTransaction is null)
                throw new ArgumentNullException(nameof(middlewareContext.Db.Database.CurrentTransaction));
            dbHandle.Transaction = middlewareContext.Db.Database.CurrentTransaction.GetDbTransaction();
        }
    }

    private async Task<Dictionary<Type, List<BlobInfo>>> GetBlobInfosByHandleSourceType(FileToUploadSaveOrder saveOrder, IMiddlewareContext context)
    {
        var blobInfosByHandleSourceType = new Dictionary<Type, List<BlobInfo>>();
        var handles = context.GetHandles();

        foreach (var handle in handles)
        {
            // Unmodified handles are skipped, so no BlobInfo is fetched for them.
            if (handle.IsModified())
            {
                var blobInfo = await _businessBlobApis.GetBlobInfoAsync(handle, context);
                if (blobInfo.SaveOrder == saveOrder)
                {
                    SetTransactionIfNeeded(blobInfo, context);
                    // The key is the runtime type of the handle's source object, and it selects
                    // the uploader below.
                    var handleSourceType = blobInfo.Handle.GetSource()
                        .GetType();
                    if (!blobInfosByHandleSourceType.ContainsKey(handleSourceType))
                        blobInfosByHandleSourceType.Add(handleSourceType, new List<BlobInfo>());
                    blobInfosByHandleSourceType[handleSourceType]
                        .Add(blobInfo);
                }
            }
        }

        return blobInfosByHandleSourceType;
    }

    private async Task UploadBlobInfos(Dictionary<Type, List<BlobInfo>> blobInfosByType,
        MutationContext middlewareContext)
    {
        foreach (var (type, blobInfos) in blobInfosByType)
        {
            // Closes IBlobUploaderService<> over the source type and requires a registration, so a
            // source type without an uploader throws.
            var uploaderType = typeof(IBlobUploaderService<>).MakeGenericType(type);
            var uploader = (IBlobUploaderService)_serviceProvider.GetRequiredService(uploaderType);
            await uploader.UploadAsync(blobInfos, middlewareContext);

            // Resetting after a successful upload keeps the same handle from being uploaded again,
            // in the after-save pass or in a later mutation.
            foreach (var blobInfo in blobInfos)
                blobInfo.Handle.ResetModifyState();
        }
    }
}
