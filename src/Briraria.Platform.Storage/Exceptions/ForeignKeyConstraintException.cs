/*
 * A StorageException subtype that carries two settable strings, the constraint name and the
 * foreign key.
 */
using System.Runtime.Serialization;

namespace Briraria.Platform.Storage.Exceptions
{
    [Serializable]
    public class ForeignKeyConstraintException : StorageException
    {
        /// <summary>
        /// No constructor assigns these two properties, so they stay null unless a caller sets them
        /// after construction.
        /// </summary>
        public string ConstraintName { get; set; }
        public string ForeignKey { get; set; }
        public ForeignKeyConstraintException()
        {
        }

        public ForeignKeyConstraintException(string message)
            : base(message)
        {
        }

        public ForeignKeyConstraintException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public ForeignKeyConstraintException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
