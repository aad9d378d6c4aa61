namespace Briraria.Platform.Metadata;

/// <summary>
/// Logical data type of a mapped column.
/// </summary>
public enum DataType
{
    AnsiString,
    Binary,
    Blob,
    Boolean,
    Byte,
    Currency,
    Date,
    DateTime,
    Decimal,
    Double,
    Guid,
    Id,
    Int16,
    Int32,
    Int64,
    Json,
    Single,
    String,
    Text,
    Time,
    TimeAsTimeSpan,
    TimeSpan,
    Xml,
}
