/*
 * The storage exception the factory raises for unique key violations, carrying the constraint name
 * taken from the provider's error and, when a model was given, the result of the model lookup.
 */
using System;
using System.Runtime.Serialization;

namespace Briraria.Platform.Storage.Exceptions;

[Serializable]
public class UniqueKeyConstraintException : StorageException
{
    public UniqueKeyConstraintException() { }
    public UniqueKeyConstraintException(string message) : base(message) { }
    public UniqueKeyConstraintException(string message, Exception innerException) : base(message, innerException) { }
    public UniqueKeyConstraintException(
        SerializationInfo info,
        StreamingContext context) : base(info, context)
    {
    }

    public string ConstraintName { get; set; }
    /// <summary>
    /// Null whenever the factory had no model to search.
    /// </summary>
    public string UniqueKey { get; set; }
}
