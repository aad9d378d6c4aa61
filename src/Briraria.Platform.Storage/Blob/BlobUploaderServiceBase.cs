/*
 * Copies blobs by loading a source stream through the blob API and saving it to a target URI,
 * applying an optional length check and stream wrapper processors while the bytes are written.
 * Subclasses pick the handle source type they accept through T and implement UploadAsync, usually
 * calling LoadAsync and then SaveAsync for each blob.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Platform.Storage.Blob.BlobUris;
using Briraria.Platform.Storage.Blob.HandleSources;
using Briraria.Platform.Storage.Blob.StreamWrapperProcessors;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.Storage.Blob
{
    public abstract class BlobUploaderServiceBase<T> : IBlobUploaderService<T>
        where T : class, IHandleSource

    {
        private readonly IBlobApi _blobApi;

        protected BlobUploaderServiceBase(IBlobApi blobApi)
        {
            _blobApi = blobApi;
        }

        public bool IsSupported(Handle handle)
        {
            // A handle is supported only when it carries a source of type T.
            return handle.GetSource<T>() != null;
        }

        protected virtual async Task<Stream> LoadAsync(BlobUri sourceUri, CancellationToken cancellationToken)
        {
            return await _blobApi.LoadAsync(sourceUri, cancellationToken);
        }

        protected virtual async Task SaveAsync(BlobInfo blobInfo, Stream stream, CancellationToken cancellationToken)
        {
            var streamLengthChecker = blobInfo.Handle.GetStreamLengthChecker();
            List<IStreamWrapperProcessor> streamWrapperProcessors = blobInfo.Handle.GetStreamWrapperProcessors();

            if (streamWrapperProcessors == null)
            {
                // With no processors and no length checker, the stream is saved without any
                // wrapping.
                if (streamLengthChecker == null)
                {
                    await _blobApi.SaveAsync(blobInfo.Uri, stream, cancellationToken);
                    return;
                }

                // A seekable stream reports its length up front, so the checker runs once before
                // any bytes are written. For example, a 10 MB file is checked against its full
                // size first.
                if (stream.CanSeek)
                {
                    await streamLengthChecker(stream.Length, cancellationToken);
                    await _blobApi.SaveAsync(blobInfo.Uri, stream, cancellationToken);
                    return;
                }

                // A non-seekable stream has no usable Length, so an empty list is created to let
                // the checker run as a wrapper processor during the write.
                streamWrapperProcessors = new List<IStreamWrapperProcessor>();
            }


            if (streamLengthChecker != null)
            {
                // The checker is appended after any processors that the handle already supplied.
                streamWrapperProcessors.Add(new StreamWrapperLenghtCheckerProcessor(streamLengthChecker));
            }

            using (var processorList = new StreamWrapperProcessorList(streamWrapperProcessors))
            {
                // Pre-processing finishes before the wrapper exists. Post-processing runs only
                // after SaveAsync returns, so it is skipped if the save throws.
                await processorList.PreProcessAsync(cancellationToken);

                // The wrapper is disposed at the end of the block, before the processor list.
                await using var wrapper = new StreamWrapper(stream, processorList);

                await _blobApi.SaveAsync(blobInfo.Uri, wrapper, cancellationToken);
                
                await processorList.PostProcessAsync(cancellationToken);
            }
        }

        public abstract Task UploadAsync(IList<BlobInfo> blobInfos, MiddlewareContextBase middlewareContext);
    }
}
