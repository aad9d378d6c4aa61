/*
 * The common base for the storage exceptions in this folder, such as deadlock, timeout and
 * constraint errors. It derives from Exception, is tagged with IStorageException, and its
 * constructors only pass their arguments on.
 */
using System.Runtime.Serialization;

namespace Briraria.Platform.Storage.Exceptions
{
    [Serializable]
    public class StorageException : Exception, IStorageException
    {
        public StorageException()
        {
        }

        public StorageException(string message)
            : base(message)
        {
        }

        public StorageException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public StorageException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
