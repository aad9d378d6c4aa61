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
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            throw new NotSupportedException("Oracle TVP values are only written.");
    }

    public class OracleJsonDecimalConverter : OracleJsonWriteConverter<decimal>
    {
        private readonly NumberFormatInfo _numberFormat;

        public OracleJsonDecimalConverter(NumberFormatInfo numberFormat)
        {
            _numberFormat = numberFormat;
        }

        public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString(_numberFormat));
    }

    public class OracleJsonDoubleConverter : OracleJsonWriteConverter<double>
    {
        private readonly NumberFormatInfo _numberFormat;

        public OracleJsonDoubleConverter(NumberFormatInfo numberFormat)
        {
            _numberFormat = numberFormat;
        }

        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString(_numberFormat));
    }

    public class OracleJsonFloatConverter : OracleJsonWriteConverter<float>
    {
        private readonly NumberFormatInfo _numberFormat;

        public OracleJsonFloatConverter(NumberFormatInfo numberFormat)
        {
            _numberFormat = numberFormat;
        }

        public override void Write(Utf8JsonWriter writer, float value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString(_numberFormat));
    }

    public class OracleJsonDateTimeConverter : OracleJsonWriteConverter<DateTime>
    {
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

        public override void Write(Utf8JsonWriter writer, Guid value, JsonSerializerOptions options) =>
            writer.WriteStringValue(OracleGuidToStringConverter.Convert(value, _stringBuilderPool));
    }
}
