using Briraria.Platform.Metadata;

namespace Briraria.Platform.Storage.ColumnType
{
    /// <summary>
    /// Provider of relevant column types for Npgsql.
    /// </summary>
    public class NpgsqlColumnTypeProvider : IColumnTypeProvider
    {
        /// <summary>
        /// The default Npgsql column type provider.
        /// </summary>
        public static readonly IColumnTypeProvider Default = new NpgsqlColumnTypeProvider();

        /// <inheritdoc />
        public string GetColumnType(DataType dataType, bool version, int length, int precision, int scale, bool fixedLength, bool unicode, HbmTimezoneType timezone, HbmAccuracyType accuracy) =>
            dataType switch
            {
                DataType.Binary => version ? "xid" : "bytea",
                DataType.Blob => "oid",
                DataType.Boolean => "boolean",
                DataType.Byte => "smallint",
                DataType.Date => "date",
                DataType.DateTime => timezone switch
                {
                    HbmTimezoneType.WithTimeZone => "timestamp with time zone",
                    HbmTimezoneType.WithoutTimeZone => "timestamp without time zone",
                    _ => "timestamp with time zone",
                },
                DataType.Decimal => $"decimal({precision}, {scale})",
                DataType.Double => "double precision",
                DataType.Guid => "uuid",
                DataType.Int16 => "smallint",
                DataType.Int32 => "integer",
                DataType.Int64 => "bigint",
                DataType.Single => "real",
                DataType.String => fixedLength ? unicode ? $"character({length})" : $"character({length})" : unicode ? $"character varying({length})" : $"character varying({length})",
                DataType.Text => unicode ? "text" : "text",
                DataType.Time => accuracy switch
                {
                    HbmAccuracyType.Seconds => "time without time zone",
                    HbmAccuracyType.Milliseconds => "time without time zone",
                    HbmAccuracyType.Ticks => "time without time zone",
                    _ => "time without time zone"
                },
                DataType.TimeSpan => "interval",
                DataType.Xml => "xml",
                DataType.Json => "json",
                _ => throw new ArgumentOutOfRangeException(nameof(dataType), dataType, null),
            };
    }
}
