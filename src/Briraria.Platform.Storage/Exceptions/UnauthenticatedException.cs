/*
 * An empty subclass of BusinessLogicException that adds no members of its own, only the standard
 * exception constructors, including a protected serialization constructor for derived types.
 */
using System;
using System.Runtime.Serialization;

namespace Briraria.Platform.Storage.Exceptions;

[Serializable]
public class UnauthenticatedException : BusinessLogicException
{
    public UnauthenticatedException() { }
    public UnauthenticatedException(string message) : base(message) { }
    public UnauthenticatedException(string message, Exception innerException) : base(message, innerException) { }
    protected UnauthenticatedException(
        SerializationInfo info,
        StreamingContext context) : base(info, context)
    {
    }
}
