using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.ObjectPool;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.TvpOperations;

/// <summary>Write-only JSON converters that format TVP values the way the Oracle XML factory does.</summary>
public abstract class OracleJsonWriteConverter<T> : JsonConverter<T>
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        throw new NotSupportedException("Oracle TVP values are only written.");
}

public class OracleJsonDecimalConverter(NumberFormatInfo numberFormat) : OracleJsonWriteConverter<decimal>
{
    public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString(numberFormat));
}

public class OracleJsonDoubleConverter(NumberFormatInfo numberFormat) : OracleJsonWriteConverter<double>
{
    public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString(numberFormat));
}

public class OracleJsonFloatConverter(NumberFormatInfo numberFormat) : OracleJsonWriteConverter<float>
{
    public override void Write(Utf8JsonWriter writer, float value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString(numberFormat));
}

public class OracleJsonDateTimeConverter : OracleJsonWriteConverter<DateTime>
{
    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString(OracleXmlTvpQueryProvider.DateTimeToStringFormat));
}

public class OracleJsonGuidConverter(ObjectPool<StringBuilder> stringBuilderPool) : OracleJsonWriteConverter<Guid>
{
    public override void Write(Utf8JsonWriter writer, Guid value, JsonSerializerOptions options) =>
        writer.WriteStringValue(OracleGuidToStringConverter.Convert(value, stringBuilderPool));
}
