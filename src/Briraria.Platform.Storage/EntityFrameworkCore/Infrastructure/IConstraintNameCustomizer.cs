/*
 * Declares how database constraint names are produced from an Entity Framework Core model.
 * Customize takes the ModelBuilder and the DbContext. Separate GetName overloads name keys,
 * foreign keys and indexes. CompleteName receives an already formed name together with the
 * annotatable constraint it belongs to. Every member except Context takes the ModelBuilder, so
 * names are produced against the model while it is still being built.
 */
using Briraria.Platform.Metadata;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using LinqKit;
using Briraria.Platform.Common;
using CancellationToken = System.Threading.CancellationToken;
using IModelFinalizingConvention = Microsoft.EntityFrameworkCore.Metadata.Conventions.IModelFinalizingConvention;
using IReadOnlyForeignKey = Microsoft.EntityFrameworkCore.Metadata.IReadOnlyForeignKey;
using IReadOnlyKey = Microsoft.EntityFrameworkCore.Metadata.IReadOnlyKey;
using IReadOnlyModel = Microsoft.EntityFrameworkCore.Metadata.IReadOnlyModel;
using IReadOnlyProperty = Microsoft.EntityFrameworkCore.Metadata.IReadOnlyProperty;
using IReadOnlyAnnotatable = Microsoft.EntityFrameworkCore.Infrastructure.IReadOnlyAnnotatable;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure;

public interface IConstraintNameCustomizer
{
    IConstraintContext Context { get; }
    void Customize(ModelBuilder modelBuilder, DbContext context);
    string GetName(ModelBuilder modelBuilder, IReadOnlyKey key);
    string GetName(ModelBuilder modelBuilder, IReadOnlyForeignKey foreignKey);
    string GetName(ModelBuilder modelBuilder, IReadOnlyIndex index);
    /// <summary>
    /// Takes the constraint as well as the name, so the final name can depend on the constraint's
    /// annotations and not only on the input string.
    /// </summary>
    string CompleteName(ModelBuilder modelBuilder, IReadOnlyAnnotatable constraint, string name);
}
