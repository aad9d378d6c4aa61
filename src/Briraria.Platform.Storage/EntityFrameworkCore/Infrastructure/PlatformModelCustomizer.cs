/*
 * Extends EF Core's relational model customization with a custom model action, the two naming
 * customizers and adjustments for PostgreSQL and Oracle. Order matters. Base customization runs
 * first, then the action, then constraint naming. Provider casing comes last so that it also
 * applies to the generated constraint names. The provider adjustments then run over non-generic
 * entity types only.
 */
using Briraria.Platform.Metadata;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Linq;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure
{
    /// <summary>
    /// 数据库模型自定义配置器
    /// </summary>
    public class PlatformModelCustomizer : RelationalModelCustomizer
    {
        private readonly Action<ModelBuilder>? _action;
        private readonly IConstraintNameCustomizer? _constraintNameCustomizer;
        private readonly INameCustomizer? _nameCustomizer;
        public PlatformModelCustomizer(ModelCustomizerDependencies dependencies, Action<ModelBuilder>? action, IConstraintNameCustomizer? constraintNameCustomizer, INameCustomizer? nameCustomizer) : base(dependencies)
        {
            _action = action;
            _constraintNameCustomizer = constraintNameCustomizer;
            _nameCustomizer = nameCustomizer;
        }

        public override void Customize(ModelBuilder modelBuilder, DbContext context)
        {
            // Base customization runs first so that every later step sees the configured entity
            // types. A ModelAction on the context's options takes precedence over the
            // constructor's action, and at most one of them runs.
            base.Customize(modelBuilder, context);
            (context.GetModelOptionsExtension()?.ModelAction ?? _action)?.Invoke(modelBuilder);
            // Constraint names are generated before casing, so the names recorded in the
            // constraint context keep their original case.
            _constraintNameCustomizer?.Customize(modelBuilder, context);
            _nameCustomizer?.Customize(modelBuilder, context);

            if (context.Database.IsNpgsql())
            {
                // Registers the uuid-ossp PostgreSQL extension in the model.
                modelBuilder.HasPostgresExtension("uuid-ossp");
            }

            // 过滤掉 CLR 类型为泛型类型（即具有泛型参数）的实体类型
            var entityTypes = modelBuilder.Model.GetEntityTypes()
                .Where(t => !t.ClrType.GetGenericArguments().Any());
            // Entity types whose CLR type has generic arguments were filtered out above and get
            // none of these adjustments.
            foreach (var entityType in entityTypes)
            {
                if (context.Database.IsOracle())
                {
                    // Oracle数据库配置
                    entityType.SetSchema(null);
                    // On Oracle, tables and views are mapped without a schema.
                    entityType.SetViewSchema(null);

                    var alternateKeys = entityType.GetKeys().Where(k => !k.IsPrimaryKey()).ToArray();
                    var uniqueIndexes = entityType.GetIndexes().Where(i => i.IsUnique).ToArray();

                    foreach (var alternateKey in alternateKeys)
                    {
                        foreach (var uniqueIndex in uniqueIndexes)
                        {
                            // A unique index with the same property names, in the same order, as
                            // an alternate key is removed. This leaves the key's unique constraint
                            // as the only one on that column list.
                            if (uniqueIndex.Properties.Select(p => p.Name).SequenceEqual(alternateKey.Properties.Select(p => p.Name)))
                            {
                                entityType.RemoveIndex(uniqueIndex);
                            }
                        }
                    }
                }

                if (context.Database.IsNpgsql())
                {
                    foreach (var property in entityType.GetDeclaredProperties())
                    {
                        if (property.IsConcurrencyToken)
                        {
                            // Only the first concurrency token is mapped to PostgreSQL's xmin
                            // system column; the break stops at it.
                            property.SetColumnName("xmin");
                            break;
                        }
                    }
                }
            }
        }
    }
}
