/*
 * A stateless StorageException subtype for a missing required value. Callers can catch it by type,
 * and its constructors forward message, inner exception or serialization data unchanged to the
 * base.
 */
using System.Runtime.Serialization;

namespace Briraria.Platform.Storage.Exceptions
{
    [Serializable]
    public class RequiredConstraintException : StorageException
    {
        public RequiredConstraintException()
        {
        }

        public RequiredConstraintException(string message)
            : base(message)
        {
        }

        public RequiredConstraintException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public RequiredConstraintException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
