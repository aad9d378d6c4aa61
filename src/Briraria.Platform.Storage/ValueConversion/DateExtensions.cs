/*
 * Validates date-only values before storage and normalizes them when read.
 */
using Briraria.Platform.Storage.Properties;
using System;

namespace Briraria.Platform.Storage.ValueConversion
{
    public static class DateExtensions
    {
        /// <summary>
        /// Throws ArgumentOutOfRangeException unless v has UTC kind and falls exactly at midnight;
        /// a UTC value at 10:30 fails the second check.
        /// </summary>
        public static DateTime ToProviderDate(this DateTime v, string entityName, string propertyName)
        {
            if (v.Kind != DateTimeKind.Utc)
                throw new ArgumentOutOfRangeException(
                    nameof(v.Kind), v.Kind, string.Format(Resources.PropertyKindNotUtc, entityName, propertyName));
            if (v.Date != v)
                throw new ArgumentOutOfRangeException(
                    nameof(v.Date), v.Date, string.Format(Resources.PropertyHasTime, entityName, propertyName));

            return v;
        }

        /// <summary>
        /// Drops any time part and marks the kind as UTC without shifting the clock value.
        /// </summary>
        public static DateTime FromProviderDate(this DateTime v) => DateTime.SpecifyKind(v.Date, DateTimeKind.Utc);
    }
}
