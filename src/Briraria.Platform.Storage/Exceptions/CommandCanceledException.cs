/*
 * Represents a cancelled command as a TaskCanceledException that also carries the
 * IStorageException tag, so existing catch blocks for task cancellation still match it. Every
 * constructor passes its arguments unchanged to the base class.
 */
using System.Runtime.Serialization;

namespace Briraria.Platform.Storage.Exceptions
{
    [Serializable]
    public class CommandCanceledException : TaskCanceledException, IStorageException
    {
        public CommandCanceledException()
        {
        }
        public CommandCanceledException(string message)
            : base(message)
        {
        }

        public CommandCanceledException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        public CommandCanceledException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
