using Briraria.Platform.Metadata;

namespace Briraria.Platform.Storage.ColumnType
{
    /// <summary>
    /// Provider of relevant column types for Oracle.
    /// </summary>
    public class OracleColumnTypeProvider : IColumnTypeProvider
    {
        /// <summary>
        /// The default Oracle column type provider.
        /// </summary>
        public static readonly IColumnTypeProvider Default = new OracleColumnTypeProvider();

        /// <inheritdoc />
        public string GetColumnType(DataType dataType, bool version, int length, int precision, int scale, bool fixedLength, bool unicode, HbmTimezoneType timezone, HbmAccuracyType accuracy) =>
            dataType switch
            {
                DataType.Binary => $"RAW({length})",
                DataType.Blob => "BLOB",
                DataType.Boolean => "NUMBER(1)",
                DataType.Byte => "NUMBER(3)",
                DataType.Date => "DATE",
                DataType.DateTime => accuracy switch
                {
                    HbmAccuracyType.Seconds => "TIMESTAMP(6)",
                    HbmAccuracyType.Milliseconds => "TIMESTAMP(6)",
                    HbmAccuracyType.Ticks => "TIMESTAMP(7)",
                    _ => "DATE"
                },
                DataType.Decimal => $"NUMBER({precision}, {scale})",
                DataType.Double => "BINARY_DOUBLE",
                DataType.Guid => "RAW(16)",
                DataType.Int16 => "NUMBER(5)",
                DataType.Int32 => "NUMBER(10)",
                DataType.Int64 => "NUMBER(19)",
                DataType.Single => "BINARY_FLOAT",
                DataType.String => fixedLength ? unicode ? $"NCHAR({length})" : $"CHAR({length})" : unicode ? $"NVARCHAR2({length})" : $"VARCHAR2({length})",
                DataType.Text => unicode ? "NCLOB" : "CLOB",
                DataType.Time => accuracy switch
                {
                    HbmAccuracyType.Seconds => "TIMESTAMP(6)",
                    HbmAccuracyType.Milliseconds => "TIMESTAMP(6)",
                    HbmAccuracyType.Ticks => "TIMESTAMP(7)",
                    _ => "DATE"
                },
                DataType.TimeSpan => "INTERVAL DAY(2) TO SECOND(6)",
                DataType.Xml => unicode ? "NCLOB" : "CLOB",
                DataType.Json => unicode ? "NCLOB" : "CLOB",
                _ => throw new ArgumentOutOfRangeException(nameof(dataType), dataType, null),
            };
    }
}
