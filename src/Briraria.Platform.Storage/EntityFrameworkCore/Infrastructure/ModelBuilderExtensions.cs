/*
 * Helper that finds the primary key names of entity types whose derived types are stored in other
 * tables; the naming customizers leave these names unchanged.
 */
using Briraria.Platform.Common.Algorithms;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure;

internal static class ModelBuilderExtensions
{
    /// <summary>
    /// 获取模型中所有只读的主键名称
    /// </summary>
    /// <param name="modelBuilder">实体框架核心的模型构建器</param>
    internal static IReadOnlySet<string> GetReadOnlyPrimaryKeys(this ModelBuilder modelBuilder, Func<ModelBuilder, IReadOnlyKey, string> getName)
    {
        // The set compares case-insensitively with the current culture, so lookups ignore the
        // casing that provider naming applies later.
        var primaryKeys = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var table in modelBuilder.Model.GetEntityTypes())
        {
            var derivedTypes = table.GetDerivedTypes().ToArray();
            // Only base types with at least one derived type mapped to a different table name
            // qualify. Hierarchies that share a single table are skipped.
            if (derivedTypes.Any() && derivedTypes.Any(t => t.GetTableName() != table.GetTableName()))
            {
                foreach (var key in table.GetDeclaredKeys().Where(k => k.IsPrimaryKey()))
                {
                    // The caller chooses how names are produced, so the set matches whichever
                    // naming scheme it is later compared against.
                    var name = getName(modelBuilder, key);
                    primaryKeys.Add(name);
                }
            }
        }
        return primaryKeys;
    }
}
