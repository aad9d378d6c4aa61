namespace Briraria.Platform.Storage.EntityFrameworkCore.Interceptors;

public partial class SensitiveLogCommandInterceptor
{
    /// <summary>A read value as it is logged: byte arrays as hex and long strings cut to their log sizes.</summary>
    private static string? ToLogString(object? value) => value switch
    {
        null or DBNull => null,
        byte[] bytes => "0x" + Convert.ToHexString(bytes, 0, Math.Min(bytes.Length, _maxBytesLogSize))
                        + (bytes.Length > _maxBytesLogSize ? "..." : string.Empty),
        string text when text.Length > _maxStringLogSize => text[.._maxStringLogSize] + "...",
        IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };
}
