/*
 * Formats TVP values for Oracle as JSON strings through System.Text.Json. Numbers, dates and GUIDs
 * are written as quoted text, not as JSON numbers. Reading is refused for every type. The number
 * converters share one base that formats with a NumberFormatInfo supplied by the caller. The GUID
 * converter delegates to OracleGuidToStringConverter and hands it a caller-owned StringBuilder
 * pool.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.ObjectPool;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.TvpOperations
{
    /// <summary>Write-only JSON converters that format TVP values the way the Oracle XML factory does.</summary>
    public abstract class OracleJsonWriteConverter<T> : JsonConverter<T>
    {
        /// <summary>
        /// Any options that include one of these converters fail with NotSupportedException when
        /// they deserialize that type.
        /// </summary>
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            throw new NotSupportedException("Oracle TVP values are only written.");
    }

    /// <summary>Writes a number in the given number format.</summary>
    public abstract class OracleJsonNumberConverter<T> : OracleJsonWriteConverter<T>
        where T : IFormattable
    {
        /// <summary>
        /// Decides the decimal separator and other symbols; it is applied to every value, whatever
        /// the current culture.
        /// </summary>
        private readonly NumberFormatInfo _numberFormat;

        protected OracleJsonNumberConverter(NumberFormatInfo numberFormat)
        {
            _numberFormat = numberFormat;
        }

        /// <summary>
        /// A null format means the general format. For example, 1.5m with a NumberFormatInfo whose
        /// NumberDecimalSeparator is "," is written as the JSON string "1,5".
        /// </summary>
        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString(null, _numberFormat));
    }

    public class OracleJsonDecimalConverter : OracleJsonNumberConverter<decimal>
    {
        public OracleJsonDecimalConverter(NumberFormatInfo numberFormat)
            : base(numberFormat)
        {
        }
    }

    public class OracleJsonDoubleConverter : OracleJsonNumberConverter<double>
    {
        public OracleJsonDoubleConverter(NumberFormatInfo numberFormat)
            : base(numberFormat)
        {
        }
    }

    public class OracleJsonFloatConverter : OracleJsonNumberConverter<float>
    {
        public OracleJsonFloatConverter(NumberFormatInfo numberFormat)
            : base(numberFormat)
        {
        }
    }

    public class OracleJsonDateTimeConverter : OracleJsonWriteConverter<DateTime>
    {
        /// <summary>
        /// No format provider is passed, so the culture-dependent parts of the shared format follow
        /// the current thread culture. The DateTime's Kind is not converted before formatting.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString(OracleXmlTvpQueryProvider.DateTimeToStringFormat));
    }

    public class OracleJsonGuidConverter : OracleJsonWriteConverter<Guid>
    {
        private readonly ObjectPool<StringBuilder> _stringBuilderPool;

        public OracleJsonGuidConverter(ObjectPool<StringBuilder> stringBuilderPool)
        {
            _stringBuilderPool = stringBuilderPool;
        }

        /// <summary>
        /// The pool is passed through unchanged, so renting and returning builders is up to
        /// OracleGuidToStringConverter.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Guid value, JsonSerializerOptions options) =>
            writer.WriteStringValue(OracleGuidToStringConverter.Convert(value, _stringBuilderPool));
    }
}
