/*
 * An empty subclass of BusinessLogicException offering the usual message, inner-exception and
 * protected serialization constructors, without members of its own.
 */
using System;
using System.Runtime.Serialization;

namespace Briraria.Platform.Storage.Exceptions;

[Serializable]
public class UnauthorizedException : BusinessLogicException
{
    public UnauthorizedException() { }
    public UnauthorizedException(string message) : base(message) { }
    public UnauthorizedException(string message, Exception innerException) : base(message, innerException) { }
    protected UnauthorizedException(
        SerializationInfo info,
        StreamingContext context) : base(info, context)
    {
    }
}
