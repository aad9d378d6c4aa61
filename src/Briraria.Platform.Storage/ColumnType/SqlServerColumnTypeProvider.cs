using Briraria.Platform.Metadata;

namespace Briraria.Platform.Storage.ColumnType
{
    /// <summary>
    /// Provider of relevant column types for SQL Server.
    /// </summary>
    public class SqlServerColumnTypeProvider : IColumnTypeProvider
    {
        /// <summary>
        /// The default SQL Server column type provider.
        /// </summary>
        public static readonly IColumnTypeProvider Default = new SqlServerColumnTypeProvider();

        /// <inheritdoc />
        public string GetColumnType(DataType dataType, bool version, int length, int precision, int scale, bool fixedLength, bool unicode, HbmTimezoneType timezone, HbmAccuracyType accuracy) =>
            dataType switch
            {
                DataType.Binary => version ? "ROWVERSION" : $"VARBINARY({length})",
                DataType.Blob => "VARBINARY(MAX)",
                DataType.Boolean => "BIT",
                DataType.Byte => "TINYINT",
                DataType.Date => "DATE",
                DataType.DateTime => accuracy switch
                {
                    HbmAccuracyType.Seconds => "DATETIME2",
                    HbmAccuracyType.Milliseconds => "DATETIME",
                    HbmAccuracyType.Ticks => "DATETIME2",
                    _ => "DATETIME"
                },
                DataType.Decimal => $"DECIMAL({precision}, {scale})",
                DataType.Double => "FLOAT",
                DataType.Guid => "UNIQUEIDENTIFIER",
                DataType.Int16 => "SMALLINT",
                DataType.Int32 => "INT",
                DataType.Int64 => "BIGINT",
                DataType.Single => "REAL",
                DataType.String => fixedLength ? unicode ? $"NCHAR({length})" : $"CHAR({length})" : unicode ? $"NVARCHAR({length})" : $"VARCHAR({length})",
                DataType.Text => unicode ? "NVARCHAR(MAX)" : "VARCHAR(MAX)",
                DataType.Time => accuracy switch
                {
                    HbmAccuracyType.Seconds => "TIME",
                    HbmAccuracyType.Milliseconds => "TIME",
                    HbmAccuracyType.Ticks => "TIME",
                    _ => "TIME"
                },
                DataType.TimeSpan => "BIGINT",
                DataType.Xml => "XML",
                DataType.Json => unicode ? "NVARCHAR(MAX)" : "VARCHAR(MAX)",
                _ => throw new ArgumentOutOfRangeException(nameof(dataType), dataType, null),
            };
    }
}
