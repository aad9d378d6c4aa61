/*
 * Error code constants whose values equal their own names through nameof, so ObjectNotFound holds
 * "ObjectNotFound".
 */
namespace Briraria.Platform.Storage.Exceptions;

public static class ErrorCodes
{
    public const string ObjectNotFound = nameof(ObjectNotFound);
    public const string StreamNotFound = nameof(StreamNotFound);
    public const string TimeoutOccured = nameof(TimeoutOccured);
}
