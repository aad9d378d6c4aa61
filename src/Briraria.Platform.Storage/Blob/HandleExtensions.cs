/*
 * Keeps typed per-handle state in the Handle's string-keyed bag under prefixed keys: a stream
 * length and length check, a data source, an entity state and a list of stream wrapper processors.
 * Setting a source stores it and registers the handle with the middleware context; a handle counts
 * as modified while a source is present, and ResetModifyState clears it. Stream, handle and blob
 * URI sources are wrapped into IHandleSource implementations before being stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Platform.Storage.Blob.HandleSources;
using Briraria.Platform.Storage.Blob.StreamWrapperProcessors;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.Storage.Blob
{
    public static class HandleExtensions
    {
        /// <summary>
        /// The prefix keeps these entries apart from any other keys stored in the same handle bag.
        /// </summary>
        private const string BrirariaPlatformBlobPrefix = "Briraria.Platform.Blob:";

        private const string BlobLengthChecker = BrirariaPlatformBlobPrefix + "BlobLengthChecker";

        private const string HandleSource = BrirariaPlatformBlobPrefix + "HandleSource";

        private const string StreamLength = BrirariaPlatformBlobPrefix + "StreamLength";

        private const string EntityStateKey = BrirariaPlatformBlobPrefix + "EntityState";

        private const string StreamWrapperProcessor = BrirariaPlatformBlobPrefix + "StreamWrapperProcessor";

        public static void SetStreamLengthChecker(this Handle handle, Func<long, CancellationToken, Task> check)
        {
            handle.SetValue(check, BlobLengthChecker);
        }

        public static Func<long, CancellationToken, Task> GetStreamLengthChecker(this Handle handle)
        {
            return handle.GetValue<Func<long, CancellationToken, Task>>(BlobLengthChecker);
        }

        public static void SetStreamLength(this Handle handle, long length)
        {
            handle.SetValue(length, StreamLength);
        }

        public static long? GetStreamLength(this Handle handle)
        {
            // The "as long?" cast turns a missing key or a value of another type into null.
            return handle[StreamLength] as long?;
        }

        public static IHandleSource GetSource(this Handle handle)
        {
            return handle.GetSource<IHandleSource>();
        }

        public static T GetSource<T>(this Handle handle) where T : class, IHandleSource
        {
            return handle[HandleSource] as T;
        }

        /// <summary>
        /// Besides storing the source, the handle is added to the middleware context on every call.
        /// </summary>
        public static void SetSource(this Handle handle, IHandleSource source,
            IMiddlewareContext middlewareContext)
        {
            handle.SetValue(source, HandleSource);
            middlewareContext.AddHandle(handle);
        }

        public static void SetSource(this Handle handle, Stream streamSource,
            IMiddlewareContext middlewareContext)
        {
            handle.SetSource(new StreamSource(streamSource), middlewareContext);
        }

        public static void SetSource(this Handle handle, Handle handleSource,
            IMiddlewareContext middlewareContext)
        {
            handle.SetSource(new HandleSources.HandleSource(handleSource), middlewareContext);
        }

        public static void SetSource(this Handle handle, BlobUris.BlobUri blobUriSource,
            IMiddlewareContext middlewareContext)
        {
            handle.SetSource(new BlobUriSource(blobUriSource), middlewareContext);
        }

        /// <summary>
        /// A handle is modified exactly when a source is stored, so setting any source marks it and
        /// ResetModifyState unmarks it.
        /// </summary>
        public static bool IsModified(this Handle handle)
        {
            return handle[HandleSource] != null;
        }

        public static void ResetModifyState(this Handle handle)
        {
            if (handle[HandleSource] != null)
            {
                handle[HandleSource] = null;
            }
        }

        public static void SetEntityState(this Handle handle, EntityState entityState)
        {
            handle[EntityStateKey] = entityState;
        }

        public static EntityState? GetEntityState(this Handle handle)
        {
            // Returns null both when no state was set and when the stored value is not an
            // EntityState.
            if (handle[EntityStateKey] is EntityState entityState)
                return entityState;
            return null;
        }

        public static void AddStreamWrapperProcessor(this Handle handle,
            IStreamWrapperProcessor streamWrapperProcessor)
        {
            // The list is created lazily and stored by reference, so later additions change the
            // stored list in place without calling SetValue again.
            var list = handle.GetStreamWrapperProcessors();

            if (list == null)
            {
                list = new List<IStreamWrapperProcessor>();
                handle.SetValue(list, StreamWrapperProcessor);
            }

            // Contains uses Equals, so adding the same processor twice leaves one entry.
            if (!list.Contains(streamWrapperProcessor))
            {
                list.Add(streamWrapperProcessor);
            }
        }

        public static List<IStreamWrapperProcessor> GetStreamWrapperProcessors(this Handle handle)
        {
            return handle.GetValue<List<IStreamWrapperProcessor>>(StreamWrapperProcessor);
        }

        private static void SetValue<TValue>(this Handle handle, TValue value, string paramName)
        {
            handle[paramName] = value;
        }

        /// <summary>
        /// A stored value of another type comes back as null rather than throwing.
        /// </summary>
        private static TValue GetValue<TValue>(this Handle handle, string paramName) where TValue : class
        {
            return handle[paramName] as TValue;
        }
    }
}
