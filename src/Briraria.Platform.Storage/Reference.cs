/*
 * Mutable holder for a single value of type T.
 */
namespace Briraria.Platform.Storage
{
    public class Reference<T>
    {
        public T Target { get; set; }
    }
}
