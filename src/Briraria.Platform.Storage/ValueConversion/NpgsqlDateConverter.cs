/*
 * Date-only converter for PostgreSQL. It validates like DateConverter, then sets the DateTime kind
 * to match the column type, and it reads back through DateExtensions.FromProviderDate.
 */
using Briraria.Platform.Storage.Properties;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion.Internal;
using System;

namespace Briraria.Platform.Storage.ValueConversion;

public class NpgsqlDateConverter : ValueConverter<DateTime, DateTime>
{
    public NpgsqlDateConverter(string entityName, string propertyName, string columnType,
        ConverterMappingHints? mappingHints = null)
        : base(
            v => ToProviderDateTime(v, entityName, propertyName, columnType),
            v => FromProviderDate(v),
            mappingHints)
    {
    }

    /// <summary>
    /// The column type is compared as exact text. Any other spelling, casing or type falls to the
    /// default and keeps the UTC value.
    /// </summary>
    private static DateTime ToProviderDateTime(DateTime v, string entityName, string propertyName, string columnType)
    {
        if (v.Kind != DateTimeKind.Utc)
            throw new ArgumentOutOfRangeException(
                nameof(v.Kind), v.Kind, string.Format(Resources.PropertyKindNotUtc, entityName, propertyName));
        if (v.Date != v)
            throw new ArgumentOutOfRangeException(
                nameof(v.Date), v.Date, string.Format(Resources.PropertyHasTime, entityName, propertyName));

        // Only the kind label changes here; the clock value stays at midnight in every branch.
        return columnType switch
        {
            "TIMESTAMP" => DateTime.SpecifyKind(v, DateTimeKind.Unspecified),
            "TIMESTAMP WITHOUT TIME ZONE" => DateTime.SpecifyKind(v, DateTimeKind.Unspecified),
            "TIMESTAMP WITH TIME ZONE" => DateTime.SpecifyKind(v, DateTimeKind.Utc),
            _ => v,
        };
    }

    private static DateTime FromProviderDate(DateTime v) => DateExtensions.FromProviderDate(v);
}
