/*
 * Exposes a Message, so an Exception subclass satisfies it with its inherited Message property.
 */
namespace Briraria.Platform.Storage.Exceptions;

public interface IClientException
{
    string Message { get; }
}
