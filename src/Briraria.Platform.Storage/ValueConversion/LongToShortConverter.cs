/*
 * Stores long properties as shorts; Convert.ToInt16 throws OverflowException outside -32768 to
 * 32767, and reads widen back to long.
 */
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion.Internal;
using System;

namespace Briraria.Platform.Storage.ValueConversion;

public class LongToShortConverter : ValueConverter<long, short>
{
    public LongToShortConverter(ConverterMappingHints? mappingHints = null)
        : base(
            v => Convert.ToInt16(v),
            v => Convert.ToInt64(v),
            mappingHints)
    {
    }
}
