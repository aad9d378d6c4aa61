using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Internal;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.EntityFrameworkCore.Update.Internal;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

/// <summary>
/// The model differ of the automatic migrations. When the old model is read from the live database
/// (<see cref="UseDatabaseModel"/>), the database holds objects that are not the model's (history table,
/// TVP types, other schemas' tables): they are kept, not dropped.
/// </summary>
public class MigrationsModelDifferEx(
    IRelationalTypeMappingSource typeMappingSource,
    IMigrationsAnnotationProvider migrationsAnnotationProvider,
    IRelationalAnnotationProvider relationalAnnotationProvider,
    IRowIdentityMapFactory rowIdentityMapFactory,
    CommandBatchPreparerDependencies commandBatchPreparerDependencies)
    : MigrationsModelDiffer(typeMappingSource, migrationsAnnotationProvider, relationalAnnotationProvider,
        rowIdentityMapFactory, commandBatchPreparerDependencies)
{
    /// <summary>
    /// Set by MigrationsProcessor before each diff. When true, the drop operations for tables,
    /// sequences and schemas are removed from the result.
    /// </summary>
    public bool UseDatabaseModel { get; set; }

    public override IReadOnlyList<MigrationOperation> GetDifferences(IRelationalModel? source, IRelationalModel? target)
    {
        // The base differ runs unchanged and only its output is filtered. Drops of columns,
        // indexes and keys still come through when UseDatabaseModel is true.
        var operations = base.GetDifferences(source, target);

        return UseDatabaseModel
            ? operations.Where(o => o is not (DropTableOperation or DropSequenceOperation or DropSchemaOperation)).ToList()
            : operations;
    }
}
