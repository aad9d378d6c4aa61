/*
 * Stores long properties as bytes; Convert.ToByte throws OverflowException for values outside 0 to
 * 255, so out-of-range writes fail instead of wrapping.
 */
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion.Internal;
using System;

namespace Briraria.Platform.Storage.ValueConversion;

public class LongToByteConverter : ValueConverter<long, byte>
{
    public LongToByteConverter(ConverterMappingHints? mappingHints = null)
        : base(
            lv => Convert.ToByte(lv),
            bv => Convert.ToInt64(bv),
            mappingHints)
    {
    }
}
