/*
 * A plain Exception subtype that adds no state. Unlike the storage exceptions beside it, it has no
 * serialization constructor.
 */
namespace Briraria.Platform.Storage.Exceptions
{
    [Serializable]
    public class FilterException : Exception
    {
        public FilterException()
        {
        }

        public FilterException(string message)
            : base(message)
        {
        }

        public FilterException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
