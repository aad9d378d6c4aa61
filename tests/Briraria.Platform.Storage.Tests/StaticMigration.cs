using Briraria.Platform.Storage.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Briraria.Platform.Storage.Tests;

/// <summary>A context type of its own, so that its static migration applies to it alone.</summary>
public class MigratedShopDb(DbContextOptions<MigratedShopDb> options) : ShopDb(options);

/// <summary>
/// The attribute ties this migration to MigratedShopDb alone, not to ShopDb or its other
/// subclasses.
/// </summary>
[DbContext(typeof(MigratedShopDb))]
[Migration("20240101000000_Notes")]
public class NotesMigration : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder) =>
        migrationBuilder.Sql("CREATE TABLE \"Notes\" (\"Text\" text)");
}

/// <summary>A context type whose static migration's snapshot is older than its model.</summary>
public class PendingShopDb(DbContextOptions<PendingShopDb> options) : ShopDb(options);

[DbContext(typeof(PendingShopDb))]
[Migration("20240101000000_Notes")]
public class PendingNotesMigration : NotesMigration;

/// <summary>
/// An empty snapshot makes the current model differ from it, so that context has pending model
/// changes.
/// </summary>
[DbContext(typeof(PendingShopDb))]
public class PendingShopDbModelSnapshot : ModelSnapshot
{
    protected override void BuildModel(ModelBuilder modelBuilder)
    {
    }
}

/// <summary>Seeds one note, once.</summary>
public class NotesInitializer : IDatabaseInitializer
{
    /// <summary>
    /// NOT EXISTS makes repeated seeding leave exactly one row.
    /// </summary>
    public void Seed(DbContext context) =>
        context.Database.ExecuteSqlRaw("INSERT INTO \"Notes\" SELECT 'seeded' WHERE NOT EXISTS (SELECT 1 FROM \"Notes\")");
}
