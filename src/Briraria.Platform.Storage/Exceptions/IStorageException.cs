namespace Briraria.Platform.Storage.Exceptions
{
    /// <summary>
    /// Marks an exception raised by the storage layer.
    /// </summary>
    public interface IStorageException
    {
    }
}
