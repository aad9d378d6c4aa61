/*
 * Converter for date-only DateTime properties. Writes go through ToProviderDate, which rejects
 * non-UTC values and values with a time part, and reads return UTC midnight. The entity and
 * property names only feed error messages.
 */
using Briraria.Platform.Storage.Properties;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion.Internal;
using System;

namespace Briraria.Platform.Storage.ValueConversion;

public class DateConverter : ValueConverter<DateTime, DateTime>
{
    public DateConverter(string entityName, string propertyName, ConverterMappingHints? mappingHints = null)
        : base(
            v => v.ToProviderDate(entityName, propertyName),
            v => v.FromProviderDate(),
            mappingHints)
    {
    }
}
