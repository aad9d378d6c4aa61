/*
 * Separates numeric overflow from other storage failures by type alone and holds no state of its
 * own. All four constructors delegate directly to the matching StorageException constructor.
 */
using System.Runtime.Serialization;

namespace Briraria.Platform.Storage.Exceptions
{
    [Serializable]
    public class NumericOverflowException : StorageException
    {
        public NumericOverflowException()
        {
        }

        public NumericOverflowException(string message)
            : base(message)
        {
        }

        public NumericOverflowException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public NumericOverflowException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
