using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public static class MigrationOperationExtensions
{
    public static bool CanExecute(this MigrationOperation operation, DbContext db)
    {
        if (operation is UpdateDataOperation) return false;

        if (operation is AddColumnOperation add && add.Name == "xmin" && db.Database.IsNpgsql()) return false;

        if (operation is DropUniqueConstraintOperation dropUniqueConstraintOperation &&
            db.Database.IsNpgsql())
            foreach (var constraint in db.Model.GetRelationalModel().Tables
                         .FirstOrDefault(t => t.Name == dropUniqueConstraintOperation.Table)?.UniqueConstraints ?? [])
                if (!constraint.GetIsPrimaryKey() &&
                    string.Equals(dropUniqueConstraintOperation.Name, constraint.Name,
                        StringComparison.InvariantCultureIgnoreCase))
                    return false;

        if (operation is AddUniqueConstraintOperation addUniqueConstraintOperation &&
            db.Database.IsNpgsql())
            foreach (var uc in db.Model.GetRelationalModel().Tables.First(t =>
                             t.Name == addUniqueConstraintOperation.Table).UniqueConstraints)
                if (uc.Columns.Select(c => c.Name).SequenceEqual(addUniqueConstraintOperation.Columns))
                    return false;

        if (operation is DropIndexOperation dropIndexOperation)
        {
            var table = db.Model.GetRelationalModel().Tables.FirstOrDefault(t => t.Name == dropIndexOperation.Table);

            if (table != null)
                foreach (var constraint in table.UniqueConstraints)
                    if (!constraint.GetIsPrimaryKey() &&
                        string.Equals(dropIndexOperation.Name, constraint.Name,
                            StringComparison.InvariantCultureIgnoreCase))
                        return false;
        }

        if (operation is CreateIndexOperation createIndexOperation &&
            db.Database.IsOracle() &&
            createIndexOperation.IsUnique)
            foreach (var uc in db.Model.GetRelationalModel().Tables.First(t =>
                             t.Name == createIndexOperation.Table).UniqueConstraints)
                if (uc.Columns.Select(c => c.Name).SequenceEqual(createIndexOperation.Columns))
                    return false;

        if (operation is AlterColumnOperation alterColumnOperation &&
            ColumnOperationComparer.Default.Equals(alterColumnOperation, alterColumnOperation.OldColumn))
            return false;

        return true;
    }
}
