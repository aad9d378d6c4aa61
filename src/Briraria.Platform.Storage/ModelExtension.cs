/*
 * Extension methods over an Entity Framework Core model. One reads a platform HbmModel that was
 * stored as a base64 string in a model annotation. One resolves the entity type for a CLR type; an
 * interface is first mapped to an entity type name through an annotation keyed by its full name.
 * One searches keys, unique indexes and foreign keys for a database constraint name and returns a
 * debug description of the match.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Briraria.Platform.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Briraria.Platform.Storage
{
    /// <summary>
    /// 持久化上下文实体模型扩展
    /// </summary>
    public static class ModelExtension
    {
        /// <summary>
        /// 获取模型HBM
        /// </summary>
        public static HbmModel GetHbmModel(this IModel model)
        {
            // The annotation key is the literal type name "HbmModel". A model built without that
            // annotation yields null here, so callers must handle a null HbmModel.
            var annotation = model.FindAnnotation(nameof(HbmModel));
            if (annotation == null)
            {
                return null;
            }

            // The annotation value is cast directly to string, so a non-string value would throw
            // InvalidCastException rather than return null.
            return HbmConverter.FromBase64String<HbmModel>((string)annotation.Value);
        }

        /// <summary>
        /// 按类型获取实体类型
        /// </summary>
        /// <param name="model">实体模型</param>
        /// <param name="type">类型</param>
        public static IEntityType FindEntityTypeEx(this IModel model, Type type)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            IEntityType entityType;
            // An interface cannot be an entity type itself, so the model must carry an annotation
            // whose key is the interface's full name and whose value is the CLR type name of the
            // mapped entity.
            if (type.IsInterface)
            {
                var annotation = model.FindAnnotation(type.FullName);
                if (annotation == null)
                {
                    // A missing mapping returns null rather than throwing. An annotation naming a
                    // type that is not in the model also ends as null, through FindEntityType.
                    return null;
                }

                var clrTypeName = (string)annotation.Value;
                entityType = model.FindEntityType(clrTypeName);
            }
            else
            {
                // Concrete types are looked up directly; an unmapped class returns null.
                entityType = model.FindEntityType(type);
            }

            return entityType;
        }

        /// <summary>
        /// Returns null for a null model or an empty name instead of throwing, unlike
        /// FindEntityTypeEx. Matching ignores case, so "PK_ORDER" finds a key named "pk_order".
        /// </summary>
        internal static string FindConstraint(this IModel model, string constraintName)
        {
            if (model == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(constraintName))
            {
                return null;
            }

            // Per entity type the search order is keys, then unique indexes, then foreign keys,
            // and the first match wins.
            foreach (var entityType in model.GetEntityTypes())
            {
                foreach (var key in entityType.GetKeys())
                {
                    var constraintNameOfKey = key.GetName();
                    if (string.Equals(constraintNameOfKey, constraintName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return key.ToDebugString();
                    }
                }

                // Non-unique indexes are skipped because they do not define a constraint.
                foreach (var index in entityType.GetIndexes().Where(i => i.IsUnique))
                {
                    if (string.Equals(index.GetDatabaseName(), constraintName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return index.ToDebugString();
                    }
                }

                foreach (var fk in entityType.GetForeignKeys())
                {
                    var constraintNameOfKey = fk.GetConstraintName();
                    if (string.Equals(constraintNameOfKey, constraintName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return fk.ToDebugString();
                    }
                }
            }

            return null;
        }
    }
}
