/*
 * A StorageException subtype that adds no state, so callers can catch a concurrency conflict by
 * type alone. Its constructors hand the message, inner exception or serialization data to the base
 * unchanged.
 */
using System.Runtime.Serialization;

namespace Briraria.Platform.Storage.Exceptions
{
    [Serializable]
    public class ConcurrencyException : StorageException
    {
        public ConcurrencyException()
        {
        }

        public ConcurrencyException(string message)
            : base(message)
        {
        }

        public ConcurrencyException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public ConcurrencyException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
