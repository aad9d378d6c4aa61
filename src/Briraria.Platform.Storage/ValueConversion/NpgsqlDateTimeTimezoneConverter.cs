/*
 * PostgreSQL converter for date-time properties. On write it combines the timezone setting with
 * the column type; on read it defers to DateTimeExtension.FromProviderDateTime.
 */
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.Properties;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion.Internal;
using System;

namespace Briraria.Platform.Storage.ValueConversion;

public class NpgsqlDateTimeTimezoneConverter : ValueConverter<DateTime, DateTime>
{
    public NpgsqlDateTimeTimezoneConverter(string entityName, string propertyName, HbmTimezoneType timezone,
        string columnType, ConverterMappingHints? mappingHints = null)
        : base(
            v => ToProviderDateTime(v, entityName, propertyName, timezone, columnType),
            v => FromProviderDateTime(v, timezone),
            mappingHints)
    {
    }

    /// <summary>
    /// Input must have UTC kind but, unlike the date converters, may carry a time part.
    /// </summary>
    private static DateTime ToProviderDateTime(DateTime v, string entityName, string propertyName,
        HbmTimezoneType timezoneType, string columnType)
    {
        if (v.Kind != DateTimeKind.Utc)
            throw new ArgumentOutOfRangeException(
                nameof(v.Kind), v.Kind, string.Format(Resources.PropertyKindNotUtc, entityName, propertyName));

        // Local keeps the clock value and only relabels the kind per column type, as
        // NpgsqlDateConverter does. Utc keeps the value as UTC for TIMESTAMP WITH TIME ZONE and
        // otherwise converts it to host local time, so 08:00 UTC on a UTC-5 host becomes 03:00
        // with Local kind.
        return timezoneType switch
        {
            HbmTimezoneType.Local => columnType switch
            {
                "TIMESTAMP" => DateTime.SpecifyKind(v, DateTimeKind.Unspecified),
                "TIMESTAMP WITHOUT TIME ZONE" => DateTime.SpecifyKind(v, DateTimeKind.Unspecified),
                "TIMESTAMP WITH TIME ZONE" => DateTime.SpecifyKind(v, DateTimeKind.Utc),
                _ => v,
            },
            HbmTimezoneType.Utc => columnType == "TIMESTAMP WITH TIME ZONE"
                ? DateTime.SpecifyKind(v, DateTimeKind.Utc)
                : v.ToLocalTime(),
            _ => throw new ArgumentOutOfRangeException(nameof(timezoneType), timezoneType, null),
        };
    }

    /// <summary>
    /// Reads ignore the column type. For Utc, ToUniversalTime undoes the local conversion and
    /// treats an Unspecified value as local.
    /// </summary>
    private static DateTime FromProviderDateTime(DateTime v, HbmTimezoneType timezoneType)
    {
        return DateTimeExtension.FromProviderDateTime(v, timezoneType);
    }
}
