using Briraria.Platform.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System;

namespace Briraria.Platform.Storage.ValueConversion;

/// <summary>
/// Конвертер для значений типа <see cref="DateTime"/> с явным указанием даты. 
/// </summary>
public class OracleDateTimeTimezoneConverter : ValueConverter<DateTime, DateTime>
{
    /// <summary>
    /// Создает экземпляр конвертера для указанного свойства объекта, отображаемого в БД. 
    /// </summary>
    public OracleDateTimeTimezoneConverter(string entityName, string propertyName,
        HbmTimezoneType timezone, string columnType, ConverterMappingHints mappingHints = default)
        : base(v => ToProviderDateTime(v, entityName, propertyName, timezone, columnType),
               v => FromProviderDateTime(v, timezone),
               mappingHints)
    { }

    /// <summary>
    /// Преобразует значение <paramref name="v"/> в формат для БД.
    /// </summary>
    private static DateTime ToProviderDateTime(DateTime v, string entityName, string propertyName, HbmTimezoneType timezoneType, string columnType)
    {
        return v.ToProviderDateTime(entityName, propertyName, timezoneType);
    }

    /// <summary>
    /// Преобразует значение <paramref name="v"/> к типу, который используется в коде.
    /// </summary>
    private static DateTime FromProviderDateTime(DateTime v, HbmTimezoneType timezoneType)
    {
        return v.FromProviderDateTime(timezoneType);
    }
}
