/*
 * Renames keys, foreign keys and indexes to prefixed names built from table and column names, and
 * hashes any name longer than the model's maximum identifier length. Customize first collects the
 * primary key names of base tables in split hierarchies. It then builds a name for each constraint
 * with the matching GetName overload and passes it through CompleteName. CompleteName records
 * every final name with its constraint's text in the shared IConstraintContext, and the foreign
 * key naming reads that registry, so names assigned earlier affect later ones.
 */
using Briraria.Platform.Common.Algorithms;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure;

/// <summary>
/// 约束名称自定义器实现类
/// </summary>
public class PlatformConstraintNameCustomizer : IConstraintNameCustomizer
{
    /// <summary>
    /// 初始化 <see cref="PlatformConstraintNameCustomizer"/> 类的新实例。
    /// </summary>
    /// <param name="context">当前的约束上下文。</param>
    public PlatformConstraintNameCustomizer(IConstraintContext context)
    {
        Context = context;
    }

    /// <summary>
    /// 获取当前约束上下文。
    /// </summary>
    public IConstraintContext Context { get; }

    /// <summary>
    /// 自定义指定的模型构建器和当前数据库上下文。
    /// </summary>
    /// <param name="modelBuilder">模型构建器，用于配置实体模型。</param>
    /// <param name="context">当前数据库操作上下文。</param>
    public virtual void Customize(ModelBuilder modelBuilder, DbContext context)
    {
        // Built with this class's own GetName, so the set holds the same generated "PK_table"
        // strings that the key loop compares against.
        var primaryKeys = modelBuilder.GetReadOnlyPrimaryKeys(GetName);
        foreach (var table in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var key in table.GetDeclaredKeys())
            {
                var name = GetName(modelBuilder, key);
                // Primary keys of base tables whose derived types live in other tables keep their
                // existing name; every other key is renamed.
                if (!primaryKeys.Contains(name))
                {
                    key.SetName(CompleteName(modelBuilder, key, name));
                }
            }

            foreach (var foreignKey in table.GetDeclaredForeignKeys())
            {
                var name = GetName(modelBuilder, foreignKey);
                if (!primaryKeys.Contains(name))
                {
                    foreignKey.SetConstraintName(CompleteName(modelBuilder, foreignKey, name));
                }
            }

            foreach (var index in table.GetDeclaredIndexes())
            {
                // Indexes have no exclusion and are always renamed.
                index.SetDatabaseName(CompleteName(modelBuilder, index, GetName(modelBuilder, index)));
            }
        }
    }

    /// <summary>
    /// 根据模型构建器与主键配置，生成对应主键的名称。
    /// </summary>
    /// <param name="modelBuilder">模型构建器，提供模型的元数据与配置信息。</param>
    /// <param name="key">主键配置对象。</param>
    /// <returns>主键的名称。</returns>
    public virtual string GetName(ModelBuilder modelBuilder, IReadOnlyKey key)
    {
        // A primary key gives "PK_Orders". An alternate key appends each of its columns, e.g.
        // table Orders with columns CustomerId and No gives "AK_Orders_CustomerId_No".
        var tableName = key.DeclaringEntityType.GetTableName();
        if (!key.IsPrimaryKey())
            return new StringBuilder().Append("AK_").Append(tableName).Append('_')
                        .AppendJoin("_", key.Properties.Select(p => p.GetColumnName()))
                        .ToString();
        return "PK_" + tableName;
    }

    /// <summary>
    /// 根据表名和列名生成外键约束名称。
    /// </summary>
    /// <param name="modelBuilder">实体框架核心的模型构建器</param>
    /// <param name="foreignKey">外键属性</param>
    /// <returns>外键属性的名称</returns>
    public virtual string GetName(ModelBuilder modelBuilder, IReadOnlyForeignKey foreignKey)
    {
        var tableName = foreignKey.DeclaringEntityType.GetTableName();
        var targetTable = foreignKey.PrincipalEntityType.GetTableName();
        var builder = new StringBuilder()
            .Append("FK_")
            .Append(tableName)
            .Append('_').Append(targetTable)
            .Append('_').AppendJoin("_", foreignKey.Properties.Select(p => p.GetColumnName()));
        // This is the full form, e.g. "FK_Orders_Customers_CustomerId" for Orders referencing
        // Customers through CustomerId.
        var name = builder.ToString();
        var maxLength = modelBuilder.Model.GetMaxIdentifierLength();
        if (name.Length > maxLength)
        {
            // When the full name is too long, the principal table is dropped, giving
            // "FK_Orders_CustomerId", unless that name is already registered. This shorter form is
            // not length-checked here; CompleteName hashes whatever still exceeds the limit.
            var newName = new StringBuilder()
            .Append("FK_")
            .Append(tableName) + "_" + new StringBuilder().AppendJoin("_", foreignKey.Properties.Select(p => p.GetColumnName()));
            if (!Context.Constraints.ContainsKey(newName))
            {
                return newName;
            }
        }

        // Also reached when the shortened name is already taken, which leaves the full name for
        // CompleteName to hash.
        return name;
    }

    /// <summary>
    /// 根据模型构建器中的索引信息，生成对应索引的名称。
    /// </summary>
    /// <param name="modelBuilder">模型构建器，提供模型的元数据与配置信息。</param>
    /// <param name="index">索引的配置对象。</param>
    /// <returns>索引的名称。</returns>
    public virtual string GetName(ModelBuilder modelBuilder, IReadOnlyIndex index)
    {
        var tableName = index.DeclaringEntityType.GetTableName();
        // Uses base column names, e.g. "IX_Orders_CustomerId_CreatedOn".
        return new StringBuilder().Append("IX_").Append(tableName).Append('_')
            .AppendJoin("_", index.Properties.Select(p => p.GetColumnBaseName()))
            .ToString();
    }

    /// <summary>
    /// 根据给定的名称，生成一个符合当前数据库模型最大标识符长度限制的约束名称，并将其添加到当前数据库模型的约束集合中。
    /// </summary>
    /// <param name="modelBuilder">当前数据库模型。</param>
    /// <param name="constraint">当前属性的约束对象。</param>
    /// <param name="name">原始的约束名称。</param>
    /// <returns>符合长度限制的主键名称。</returns>
    public virtual string CompleteName(ModelBuilder modelBuilder, IReadOnlyAnnotatable constraint, string name)
    {
        string newName = name;
        var length = modelBuilder.Model.GetMaxIdentifierLength();
        // Names within the limit are kept as they are; only overlong ones are replaced.
        if (name.Length > length)
        {
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                var index = name.IndexOf('_');
                // Keeps the prefix through the first underscore and appends the hash string of the
                // full name, e.g. "FK_" plus the hash, so the same input always yields the same
                // name. With no underscore, IndexOf returns -1 and the result is the hash alone.
                newName = name[..(index + 1)] + md5.ComputeHashString(name);
            }
        }
        // TryAdd keeps the first constraint text registered for a name. A later duplicate is
        // ignored, but the name is still returned.
        Context.Constraints.TryAdd(newName, constraint.ToString()!);
        return newName;
    }
}
