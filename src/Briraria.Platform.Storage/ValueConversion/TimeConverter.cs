using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Briraria.Platform.Storage.ValueConversion;

/// <summary>
/// Stores a time span as its ticks, for columns without an interval type.
/// </summary>
public class TimeConverter : ValueConverter<TimeSpan, long>
{
    public TimeConverter(ConverterMappingHints? mappingHints = null)
        : base(
            v => v.Ticks,
            v => TimeSpan.FromTicks(v),
            mappingHints)
    {
    }
}
