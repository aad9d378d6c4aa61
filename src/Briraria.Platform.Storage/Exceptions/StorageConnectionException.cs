/*
 * A StorageException subtype with no added members, so connection failures can be caught
 * separately by type. Each constructor forwards its message, inner exception or serialization info
 * unchanged.
 */
using System.Runtime.Serialization;

namespace Briraria.Platform.Storage.Exceptions
{
    [Serializable]
    public class StorageConnectionException : StorageException
    {
        public StorageConnectionException()
        {
        }

        public StorageConnectionException(string message)
            : base(message)
        {
        }

        public StorageConnectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public StorageConnectionException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
