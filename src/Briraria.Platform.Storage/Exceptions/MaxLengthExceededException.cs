/*
 * A StorageException subtype with no extra fields, used so that a value too long for its column
 * can be caught by type. Its constructors only pass their arguments on to the base class.
 */
using System.Runtime.Serialization;

namespace Briraria.Platform.Storage.Exceptions
{
    [Serializable]
    public class MaxLengthExceededException : StorageException
    {
        public MaxLengthExceededException()
        {
        }

        public MaxLengthExceededException(string message)
            : base(message)
        {
        }

        public MaxLengthExceededException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public MaxLengthExceededException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
