/*
 * Stores long properties as ints; Convert.ToInt32 throws OverflowException outside the Int32 range
 * instead of truncating, and reads widen back to long.
 */
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion.Internal;
using System;

namespace Briraria.Platform.Storage.ValueConversion;

public class LongToIntConverter : ValueConverter<long, int>
{
    public LongToIntConverter(ConverterMappingHints? mappingHints = null)
        : base(
            v => Convert.ToInt32(v),
            v => Convert.ToInt64(v),
            mappingHints)
    {
    }
}
