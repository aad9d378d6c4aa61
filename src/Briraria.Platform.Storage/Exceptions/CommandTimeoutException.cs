/*
 * Represents a command timeout as a StorageException tagged with IClientException. After the base
 * constructor runs, each of its four constructors calls the same private helper, which applies one
 * fixed code to the instance.
 */
using Briraria.Platform.Storage.Extensions;
using System.Runtime.Serialization;

namespace Briraria.Platform.Storage.Exceptions
{
    [Serializable]
    public class CommandTimeoutException : StorageException, IClientException
    {
        public CommandTimeoutException()
        {
            InitCode();
        }

        public CommandTimeoutException(string message)
            : base(message)
        {
            InitCode();
        }

        public CommandTimeoutException(string message, Exception innerException)
            : base(message, innerException)
        {
            InitCode();
        }

        public CommandTimeoutException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
            InitCode();
        }

        private void InitCode()
        {
            // SetCode comes from the imported Extensions namespace. Calling it from every
            // constructor, the deserializing one included, means the code is applied however the
            // instance was created.
            this.SetCode("TimeoutOccured");
        }
    }
}
