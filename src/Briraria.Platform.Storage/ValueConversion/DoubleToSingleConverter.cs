/*
 * Stores double properties as single-precision values, so written values lose precision beyond
 * about seven digits and are read back widened; for example, 0.1 reads back as 0.100000001490116.
 */
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion.Internal;
using System;

namespace Briraria.Platform.Storage.ValueConversion;

public class DoubleToSingleConverter : ValueConverter<double, float>
{
    public DoubleToSingleConverter(ConverterMappingHints? mappingHints = null)
        : base(
            v => Convert.ToSingle(v),
            v => Convert.ToDouble(v),
            mappingHints)
    {
    }
}
