/*
 * Holds three settings that are fixed at construction and have no setters; a (bool, bool, string)
 * tuple converts implicitly into one.
 */
namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public class MigrationContext(bool useDatabaseModel, bool allowDestructiveChanges, string outputSql)
{
    public bool UseDatabaseModel { get; } = useDatabaseModel;
    public bool AllowDestructiveChanges { get; } = allowDestructiveChanges;
    public string OutputSql { get; } = outputSql;

    /// <summary>
    /// Tuple elements map by position, so (true, false, path) gives UseDatabaseModel true and
    /// AllowDestructiveChanges false.
    /// </summary>
    public static implicit operator MigrationContext((bool useDatabaseModel, bool allowDestructiveChanges, string outputSql) valueTuple)
    {
        return new(valueTuple.useDatabaseModel, valueTuple.allowDestructiveChanges, valueTuple.outputSql);
    }
}
