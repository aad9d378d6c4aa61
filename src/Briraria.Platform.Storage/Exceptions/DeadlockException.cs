/*
 * A stateless StorageException subtype that lets callers tell deadlocks apart by type. Each
 * constructor only forwards its message, inner exception or serialization arguments to
 * StorageException.
 */
using System.Runtime.Serialization;

namespace Briraria.Platform.Storage.Exceptions
{
    [Serializable]
    public class DeadlockException : StorageException
    {
        public DeadlockException()
        {
        }

        public DeadlockException(string message)
            : base(message)
        {
        }

        public DeadlockException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public DeadlockException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
