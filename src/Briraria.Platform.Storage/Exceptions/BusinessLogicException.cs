/*
 * Defines a business-rule failure that derives straight from Exception rather than
 * StorageException and is tagged with IClientException. Its constructors only forward the message,
 * inner exception or serialization data to the base.
 */
using System.Runtime.Serialization;

namespace Briraria.Platform.Storage.Exceptions
{
    [Serializable]
    public class BusinessLogicException : Exception, IClientException
    {
        public BusinessLogicException()
        {
        }

        public BusinessLogicException(string message)
            : base(message)
        {
        }

        public BusinessLogicException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected BusinessLogicException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
