/*
 * Lets authentication failures against the store be caught as their own StorageException type. It
 * holds no extra data, and each of its constructors simply calls the matching base constructor.
 */
using System.Runtime.Serialization;

namespace Briraria.Platform.Storage.Exceptions
{
    [Serializable]
    public class StorageAuthenticationException : StorageException
    {
        public StorageAuthenticationException()
        {
        }

        public StorageAuthenticationException(string message)
            : base(message)
        {
        }

        public StorageAuthenticationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public StorageAuthenticationException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
