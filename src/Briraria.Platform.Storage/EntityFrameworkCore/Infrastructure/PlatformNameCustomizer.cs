/*
 * Adjusts the case of table, schema, view, column, key, foreign key and index names, and of raw
 * SQL fragments, to the convention of the provider in the model's ProviderType annotation. Oracle
 * gets upper case, PostgreSQL lower case, and other providers are left unchanged. It runs only
 * when provider naming is enabled in the options extension or on the model. Primary key names of
 * base tables in split hierarchies are collected first and kept as they are. Per-entity and
 * per-property GetUseProviderNaming flags gate the renaming of names but not the rewriting of SQL
 * text.
 */
using Briraria.Platform.Common.Extensions;
using Briraria.Platform.Metadata;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure;

/// <summary>
/// 表名和列名配置
/// </summary>
public class PlatformNameCustomizer : INameCustomizer
{
    /// <summary>
    /// These character mappings are passed to ToProviderNaming for SQL fragments. They mirror the
    /// string casing in Customize(HbmProviderType, string).
    /// </summary>
    private static readonly Dictionary<HbmProviderType, Func<char, char>> Functions = new()
    {
        {HbmProviderType.None, (char c) => c },
        {HbmProviderType.SqlServer, (char c) => c },
        {HbmProviderType.Oracle, char.ToUpper },
        {HbmProviderType.PostgreSql, char.ToLower },
    };

    /// <summary>
    /// 将模型中的所有名称（如表名、列名等）统一转换为指定的命名格式，以确保模型在特定数据库环境下的字符命名与数据库命名惯例匹配。
    /// </summary>
    /// <param name="modelBuilder">实体框架核心的模型构建器</param>
    /// <param name="context">目标数据库实体</param>
    public virtual void Customize(ModelBuilder modelBuilder, DbContext context)
    {
        // Nothing changes unless provider naming is enabled in the options extension or on the
        // model.
        if (!GetUseProviderNaming(modelBuilder, context)) return;
        var type = (HbmProviderType)modelBuilder.Model.GetAnnotation("ProviderType").Value!;
        // Looked up once before the loop. It throws KeyNotFoundException for a provider type not
        // listed in Functions, and GetAnnotation throws if ProviderType is missing.
        var func = Functions[type];
        // Uses the key names as they currently stand, so these keys are matched and skipped below.
        var names = modelBuilder.GetReadOnlyPrimaryKeys((_, key) => key.GetName());
        var entityTypes = modelBuilder.Model.GetEntityTypes()
                        .Where(t => !t.ClrType.GetGenericArguments().Any());
        foreach (var table in entityTypes)
        {
            if (table.GetUseProviderNaming())
            {
                // Customize returns null or blank names unchanged, so an entity without a view
                // keeps a null view name.
                table.SetTableName(Customize(type, table.GetTableName()!));
                table.SetSchema(Customize(type, table.GetSchema()!));
                table.SetViewName(Customize(type, table.GetViewName()!));
                table.SetViewSchema(Customize(type, table.GetViewSchema()!));
            }

            if (!string.IsNullOrWhiteSpace(table.GetViewName()))
            {
                // Subselect SQL is rewritten only for entities mapped to a view.
                var subselect = (string?)table.FindAnnotation("Subselect")?.Value;
                if (!string.IsNullOrWhiteSpace(subselect))
                {
                    var newSubselect = subselect.ToProviderNaming(func);
                    table.SetAnnotation("Subselect", newSubselect);
                }
            }

            var sqlQuery = table.GetSqlQuery();
            if (!string.IsNullOrWhiteSpace(sqlQuery))
            {
                var newSqlQuery = sqlQuery.ToProviderNaming(func);
                table.SetSqlQuery(newSqlQuery);
            }

            foreach (var property in table.GetDeclaredProperties())
            {
                // Read inside the loop, after the renaming above, so the store object is built
                // from the cased names.
                var schema = table.GetSchema();
                var tableName = table.GetTableName();
                var viewName = table.GetViewName();
                // Properties of an entity with neither a table nor a view name are skipped.
                if (!string.IsNullOrWhiteSpace(tableName) || !string.IsNullOrWhiteSpace(viewName))
                {
                    // an entity mapped to a view only has its columns there
                    var tableIdentifier = !string.IsNullOrWhiteSpace(tableName) ? StoreObjectIdentifier.Table(tableName, schema) : StoreObjectIdentifier.View(viewName!, table.GetViewSchema());
                    if (property.GetUseProviderNaming())
                    {
                        // Example on PostgreSQL: column "CustomerId" becomes "customerid".
                        var columnName = property.GetColumnName(tableIdentifier);
                        if (!string.IsNullOrWhiteSpace(columnName))
                        {
                            property.SetColumnName(Customize(type, columnName));
                        }
                    }

                    // Computed column SQL is rewritten even when the property opts out of provider
                    // naming.
                    var computedColumnSql = property.GetComputedColumnSql(tableIdentifier);
                    if (!string.IsNullOrWhiteSpace(computedColumnSql))
                    {
                        var newComputedColumnSql = computedColumnSql.ToProviderNaming(func);
                        property.SetComputedColumnSql(newComputedColumnSql);
                    }
                }
            }

            foreach (var key in table.GetDeclaredKeys())
            {
                var name = key.GetName();
                // Key and foreign key names found in names keep their case, and the lookup itself
                // ignores case.
                if (!names.Contains(name))
                {
                    key.SetName(Customize(type, name));
                }
            }

            foreach (var foreignKey in table.GetDeclaredForeignKeys())
            {
                var name = foreignKey.GetConstraintName();
                if (!names.Contains(name))
                {
                    foreignKey.SetConstraintName(Customize(type, name));
                }
            }

            foreach (var index in table.GetDeclaredIndexes())
            {
                // Every index is renamed, including those in split hierarchies.
                index.SetDatabaseName(Customize(type, index.GetDatabaseName()));
            }
        }
    }

    /// <summary>
    /// Either source enables provider naming. The options extension is checked first, and the model
    /// annotation is consulted only when that is false or absent.
    /// </summary>
    protected static bool GetUseProviderNaming(ModelBuilder modelBuilder, DbContext context)
    {
        bool result;

        var extension = context.GetModelOptionsExtension();
        result = extension?.UseProviderNaming ?? default;

        if (!result)
        {
            result = modelBuilder.Model.GetUseProviderNaming();
        }

        return result;
    }

    public virtual string? Customize(HbmProviderType providerType, string? name)
    {
        // Null, empty and whitespace-only names come back unchanged. None, SqlServer and any other
        // value also keep their case.
        if (string.IsNullOrWhiteSpace(name)) return name;
        return providerType switch
        {
            HbmProviderType.PostgreSql => name.ToLower(),
            HbmProviderType.Oracle => name.ToUpper(),
            _ => name
        };
    }
}
