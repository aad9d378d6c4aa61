using System;
using Briraria.Platform.Metadata;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public static class ModelBuilderExtensions
{
    /// <summary>
    /// Устанавливает в NULL свойство sql="DEFAULT 0" для целочисленных и перечислимых типов у не NULL полей.
    /// sql="DEFAULT 0" автоматически создается из HBM в случае ситуаций, когда свойство declared-value="0".
    /// </summary>
    public static void FilterClrDefaults(this ModelBuilder modelBuilder, HbmProviderType hbmProviderType, bool useDatabaseModel)
    {
        if (!useDatabaseModel)
        {
            // При создании БД из AppDbContext, значения по умолчанию из HBM отсутствуют.
            return;
        }

        if (hbmProviderType is not (HbmProviderType.Oracle or HbmProviderType.SqlServer))
        {
            // Несоответствие логики формирования важных атрибутов для других субд типа PostgreSQL.
            // При наличии sql="DEFAULT 0" отсутствует sql="DEFAULT NULL" и возникают сложности с установкой NULL значения.
            return;
        }

        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entityType.GetProperties())
            {
                // Exact string match, so "(0)" or " 0" stays in place.
                if (!property.IsColumnNullable() &&
                    property.GetDefaultValueSql() == "0")
                {
                    // Unwraps Nullable<T>, so an int? or enum? mapped to a non-null column is
                    // handled like int or the enum.
                    var propertyType = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
                    if (propertyType.IsEnum || propertyType == typeof(byte) || propertyType == typeof(short) || 
                        propertyType == typeof(int) || propertyType == typeof(long))
                    {
                        // Dropping the default alone is not enough: EF Core marks properties with
                        // a SQL default as generated on add and skips sending the CLR default 0.
                        // Never makes every insert write the value.
                        property.RemoveAnnotation(RelationalAnnotationNames.DefaultValueSql);
                        property.ValueGenerated = ValueGenerated.Never;
                    }
                }
            }
        }
    }
}
