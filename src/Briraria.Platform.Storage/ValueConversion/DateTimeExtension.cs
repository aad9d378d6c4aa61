/*
 * Converts UTC DateTime values to and from their stored form according to the property's timezone
 * setting.
 */
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.Properties;
using System;

namespace Briraria.Platform.Storage.ValueConversion;

public static class DateTimeExtension
{
    /// <summary>
    /// Input must be UTC. With Local, the value is stored unchanged; with Utc, it is converted to
    /// host local time, so 12:00 UTC on a UTC+2 host is stored as 14:00. Any other enum value
    /// throws.
    /// </summary>
    public static DateTime ToProviderDateTime(this DateTime v, string entityName, string propertyName,
        HbmTimezoneType timezoneType)
    {
        if (v.Kind != DateTimeKind.Utc)
            throw new ArgumentOutOfRangeException(
                nameof(v.Kind), v.Kind, string.Format(Resources.PropertyKindNotUtc, entityName, propertyName));

        return timezoneType switch
        {
            HbmTimezoneType.Local => v,
            HbmTimezoneType.Utc => v.ToLocalTime(),
            _ => throw new ArgumentOutOfRangeException(nameof(timezoneType), timezoneType, null),
        };
    }

    /// <summary>
    /// Reverses the write: Local relabels the stored value as UTC without moving it, and Utc
    /// converts local time back, so 14:00 read on a UTC+2 host becomes 12:00 UTC.
    /// </summary>
    public static DateTime FromProviderDateTime(this DateTime v, HbmTimezoneType timezoneType)
    {
        return timezoneType switch
        {
            HbmTimezoneType.Local => DateTime.SpecifyKind(v, DateTimeKind.Utc),
            HbmTimezoneType.Utc => v.ToUniversalTime(),
            _ => throw new ArgumentOutOfRangeException(nameof(timezoneType), timezoneType, null),
        };
    }
}
