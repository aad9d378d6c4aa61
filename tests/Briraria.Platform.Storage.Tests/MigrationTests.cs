/*
 * Runs the storage library's migration services against PostgreSQL databases named per test, and
 * against SqlServer and Oracle only for script and model generation. Most tests get a context from
 * Version, which gives each model variant its own model cache key, so two model shapes can be used
 * over one database in the same process. Empty also drops the database first. Columns reads the
 * stored column list to check what a migration really changed. In these tests the tuple passed to
 * MigrateAsync and CheckMigrationsAsync carries, in order, a live-schema comparison flag, a
 * consent flag for destructive changes and a script path.
 */
using Briraria.Platform.Migrations.Abstractions;
using Briraria.Platform.Storage.EntityFrameworkCore.Migrations;
using Briraria.Platform.Storage.Metadata;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

namespace Briraria.Platform.Storage.Tests;

/// <summary>J10-J15: automatic and EF migrations, seeding, reverse engineering, database objects.</summary>
public class MigrationTests
{
    /// <summary>A context over <paramref name="database"/> whose model is the given version (its own model cache key).</summary>
    private static IShopDb Version(string database, string version, Action<ModelBuilder>? model = null) =>
        Host.StartShop(database, (_, o) => o.UseModelCacheKeyGenerator(() => version), model)
            .CreateScope().ServiceProvider.GetRequiredService<IShopDb>();

    /// <summary>
    /// Drops the whole database, so the first migration on the returned context starts from nothing
    /// and is expected to report CreatedNow rather than ExecutedNow.
    /// </summary>
    private static async Task<IShopDb> Empty(string database, string version, Action<ModelBuilder>? model = null)
    {
        var db = Version(database, version, model);
        await db.Database.EnsureDeletedAsync();
        return db;
    }

    /// <summary>
    /// Uses its own Npgsql connection instead of a context, so it sees the schema as PostgreSQL
    /// stores it. table_name is matched exactly, so quoted mixed-case names such as "Customers"
    /// must be passed with that casing.
    /// </summary>
    private static async Task<List<string>> Columns(string database, string table)
    {
        await using var connection = new NpgsqlConnection(TestDatabase.ConnectionString(database));
        await connection.OpenAsync();
        // "order by 1" sorts by column_name, which lets callers compare with a fixed list, as the
        // pending-migration test does with ["Text"].
        await using var command = new NpgsqlCommand($"select column_name from information_schema.columns where table_name = '{table}' order by 1", connection);
        var result = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) result.Add(reader.GetString(0));
        return result;
    }

    [Fact]
    public async Task Automatic_migration_creates_changes_and_skips()
    {
        // The first model ignores Code, so the Customers table is created without that column.
        var db = await Empty("migrate_auto", "without code", m => m.Entity<Customer>().Ignore(c => c.Code));
        var executor = db.GetService<IMigrationsExecutor>();

        Assert.Equal(MigrationResult.CreatedNow, await executor.MigrateAsync((DbContext)db, (false, false, null!)));
        Assert.DoesNotContain("Code", await Columns("migrate_auto", "Customers"));

        // The new cache key "with code" makes EF build a fresh model that includes Code over the
        // same database. The executor sees the difference and adds the column (ExecutedNow). A
        // second run with nothing changed gives SkipCurrent.
        var changed = Version("migrate_auto", "with code");
        Assert.Equal(MigrationResult.ExecutedNow, await changed.GetService<IMigrationsExecutor>().MigrateAsync((DbContext)changed, (false, false, null!)));
        Assert.Contains("Code", await Columns("migrate_auto", "Customers"));
        Assert.Equal(MigrationResult.SkipCurrent, await changed.GetService<IMigrationsExecutor>().MigrateAsync((DbContext)changed, (false, false, null!)));
    }

    [Fact]
    public async Task Destructive_changes_need_consent_and_scripts_are_written()
    {
        // Creating the table with Code and then switching to a model without it turns the next
        // migration into a column drop, which is a destructive change.
        var db = await Empty("migrate_destructive", "with code");
        await db.GetService<IMigrationsExecutor>().MigrateAsync((DbContext)db, (false, false, null!));
        var dropped = Version("migrate_destructive", "without code", m => m.Entity<Customer>().Ignore(c => c.Code));
        var script = Path.Combine(Path.GetTempPath(), "migrate_destructive.sql");

        // With the consent flag set and a script path given, the checker writes the DROP COLUMN
        // statement to the file and reports ExecutedNow. The next assertions show the column is
        // still in the database, so this call only scripts the change.
        Assert.Equal(MigrationResult.ExecutedNow, await dropped.GetService<IMigrationsChecker>().CheckMigrationsAsync((DbContext)dropped, (false, true, script)));
        Assert.Contains("DROP COLUMN \"Code\"", File.ReadAllText(script));
        Assert.Contains("Code", await Columns("migrate_destructive", "Customers"));
        // Without consent the executor reports SkipCurrent and leaves Code in place. Only the
        // following call, with the second flag true, drops it.
        Assert.Equal(MigrationResult.SkipCurrent, await dropped.GetService<IMigrationsExecutor>().MigrateAsync((DbContext)dropped, (false, false, null!)));
        Assert.Contains("Code", await Columns("migrate_destructive", "Customers"));
        Assert.Equal(MigrationResult.ExecutedNow, await dropped.GetService<IMigrationsExecutor>().MigrateAsync((DbContext)dropped, (false, true, null!)));
        Assert.DoesNotContain("Code", await Columns("migrate_destructive", "Customers"));
    }

    [Fact]
    public async Task A_renamed_table_with_a_unique_key_is_migrated()
    {
        // The alternate key on Name becomes a unique constraint, which has to move with the table
        // when it is renamed from Customers to Clients.
        var db = await Empty("migrate_rename", "customers", m => m.Entity<Customer>().HasAlternateKey(c => c.Name));
        await db.GetService<IMigrationsExecutor>().MigrateAsync((DbContext)db, (false, false, null!));

        var renamed = Version("migrate_rename", "clients", m => m.Entity<Customer>().ToTable("Clients").HasAlternateKey(c => c.Name));
        Assert.Equal(MigrationResult.ExecutedNow, await renamed.GetService<IMigrationsExecutor>().MigrateAsync((DbContext)renamed, (false, false, null!)));
        Assert.Contains("Name", await Columns("migrate_rename", "Clients"));
    }

    /// <summary>
    /// ColumnOperationComparer.Default compares column type and default SQL without regard to case.
    /// So the "TEXT"/"NOW()" operation is found in a set holding the "text"/"now()" one, which
    /// needs both the hash and the equality to ignore case.
    /// </summary>
    [Fact]
    public void Column_operations_that_differ_only_in_case_are_one() =>
        Assert.True(new HashSet<Microsoft.EntityFrameworkCore.Migrations.Operations.ColumnOperation>(ColumnOperationComparer.Default)
            { new Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation { ColumnType = "text", DefaultValueSql = "now()" } }
            .Contains(new Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation { ColumnType = "TEXT", DefaultValueSql = "NOW()" }));

    [Fact]
    public async Task Database_model_is_compared_with_the_live_schema()
    {
        var db = await Empty("migrate_live", "with code");
        await db.GetService<IMigrationsExecutor>().MigrateAsync((DbContext)db, (false, false, null!));
        // Dropping City with raw SQL outside any migration leaves the recorded history out of step
        // with the real schema.
        await db.Database.ExecuteSqlRawAsync("alter table \"Customers\" drop column \"City\"");

        // GetDatabaseModel(false) builds a model from the schema as it now stands, so Customers
        // has no City property in it.
        var live = db.GetDatabaseModel(false);
        Assert.Null(live.GetEntityTypes().Single(e => e.GetTableName() == "Customers").FindProperty("City"));
        // With the first flag true, the executor compares against the live schema instead of
        // trusting the history, finds City missing and restores it. The history table is expected
        // to carry a Snapshot column.
        Assert.Equal(MigrationResult.ExecutedNow, await db.GetService<IMigrationsExecutor>().MigrateAsync((DbContext)db, (true, false, null!)));
        Assert.Contains("City", await Columns("migrate_live", "Customers"));
        Assert.Contains("Snapshot", await Columns("migrate_live", "__EFMigrationsHistory"));
    }

    [Fact]
    public async Task Static_migration_stores_its_snapshot_and_seeds()
    {
        // MigratedShopDb is a context type of its own, so only NotesMigration is attached to it.
        // NotesInitializer is registered here to seed after migrating.
        await using var provider = Host.Start(s => s.AddDbContext(Briraria.Platform.Metadata.HbmProviderType.PostgreSQL,
            TestDatabase.ConnectionString("migrate_static"), typeof(MigratedShopDb), typeof(MigratedShopDb), (_, o) => o.UseDatabaseInitializer<NotesInitializer>()));
        var db = provider.CreateScope().ServiceProvider.GetRequiredService<MigratedShopDb>();
        await db.Database.EnsureDeletedAsync();

        // EF's own MigrateAsync is used here, and the "seeded" row shows the initializer still
        // runs on this path.
        await db.Database.MigrateAsync();

        Assert.Equal(["seeded"], await db.Database.SqlQueryRaw<string>("select \"Text\" as \"Value\" from \"Notes\"").ToListAsync());
        // The history row stores the model snapshot as bytes. DecompressSnapshotSource turns them
        // back into source text, which names the snapshot class.
        var snapshot = await db.Database.SqlQueryRaw<byte[]>("select \"Snapshot\" as \"Value\" from \"__EFMigrationsHistory\"").SingleAsync();
        Assert.Contains("MigratedShopDbModelSnapshot", snapshot.DecompressSnapshotSource());
        await db.Database.ExecuteSqlRawAsync("delete from \"Notes\"");
        // After the notes are deleted, calling Seed directly inserts the row again. The
        // initializer's NOT EXISTS guard means the count is one, not two.
        Briraria.Platform.Storage.EntityFrameworkCore.Migrations.DbContextExtensions.Seed(db);
        Assert.Equal(1, await db.Database.SqlQueryRaw<int>("select count(*)::int as \"Value\" from \"Notes\"").SingleAsync());
    }

    [Fact]
    public async Task Pending_static_migration_runs_and_the_changed_model_follows()
    {
        // PendingShopDb's model snapshot is empty, so it is older than its model. After the static
        // Notes migration, the executor still has model changes to apply.
        await using var provider = Host.Start(s => s.AddDbContext(Briraria.Platform.Metadata.HbmProviderType.PostgreSQL,
            TestDatabase.ConnectionString("migrate_pending"), typeof(PendingShopDb), typeof(PendingShopDb)));
        var db = provider.CreateScope().ServiceProvider.GetRequiredService<PendingShopDb>();
        await db.Database.EnsureDeletedAsync();

        // The executor runs the static migration and then follows the changed model, creating
        // Customers with Name. Notes keeps only the Text column its hand-written SQL created.
        Assert.Equal(MigrationResult.CreatedNow, await db.GetService<IMigrationsExecutor>().MigrateAsync(db, (false, false, null!)));
        Assert.Contains("Name", await Columns("migrate_pending", "Customers"));
        Assert.Equal(["Text"], await Columns("migrate_pending", "Notes"));
    }

    [Fact]
    public async Task Migration_code_is_generated_and_compiled_into_an_assembly()
    {
        // The trailing separator marks the value as a folder. Deleting any earlier folder means
        // the file check sees only this run's output.
        var folder = Path.Combine(Path.GetTempPath(), "backend_migration_code") + Path.DirectorySeparatorChar;
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        var assemblyPath = Path.Combine(Path.GetTempPath(), "backend_migrations.dll");
        // The MigrationOptions section supplies the migration name, where code is written, its
        // sub-namespace and the name and path of the compiled assembly.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["MigrationOptions:Name"] = "Shop",
            ["MigrationOptions:CodeFolder"] = folder,
            ["MigrationOptions:SubNamespace"] = "Generated",
            ["MigrationOptions:AssemblyName"] = "BackendMigrations",
            ["MigrationOptions:AssemblyPath"] = assemblyPath,
        }).Build();
        await using var provider = Host.Start(s => s.AddSingleton<IConfiguration>(configuration)
            .AddDbContext(Briraria.Platform.Metadata.HbmProviderType.PostgreSQL, TestDatabase.ConnectionString("migrate_code"), typeof(IShopDb), typeof(ShopDb)));
        using var scope = provider.CreateScope();
        var db = (DbContext)scope.ServiceProvider.GetRequiredService<IShopDb>();

        // Code is generated before the assembly is compiled. The assertions then expect the first
        // migration to be numbered after the configured name: a file ending "_Shop1.cs" and a
        // Migration subclass called Shop1.
        await scope.ServiceProvider.GetRequiredService<IMigrationCodeGenerator>().GenerateMigrationCodeAsync(db, default);
        await scope.ServiceProvider.GetRequiredService<IMigrationAssemblyCompiler>().CompileMigrationAssemblyAsync(db);

        Assert.Contains(Directory.GetFiles(folder), f => f.EndsWith("_Shop1.cs"));
        // Single requires exactly one Migration subclass in the compiled assembly.
        var migration = System.Reflection.Assembly.LoadFile(assemblyPath).GetTypes().Single(t => t.IsSubclassOf(typeof(Microsoft.EntityFrameworkCore.Migrations.Migration)));
        Assert.Equal("Shop1", migration.Name);
    }

    [Theory]
    [InlineData(Briraria.Platform.Metadata.HbmProviderType.SqlServer, "Server=localhost,1;Database=none;User Id=sa;Password=x;TrustServerCertificate=true")]
    [InlineData(Briraria.Platform.Metadata.HbmProviderType.Oracle, "User Id=none;Password=x;Data Source=localhost:1/none")]
    public void Other_providers_script_history_with_snapshots(Briraria.Platform.Metadata.HbmProviderType providerType, string connectionString)
    {
        // Both connection strings point at port 1, so no server is reached. This test only builds
        // scripts from the model and the history repository.
        using var provider = Host.Start(s => s.AddDbContext(providerType, connectionString, typeof(MigratedShopDb), typeof(MigratedShopDb)));
        var db = provider.CreateScope().ServiceProvider.GetRequiredService<MigratedShopDb>();
        var history = db.GetService<Microsoft.EntityFrameworkCore.Migrations.IHistoryRepository>();

        var script = db.GetService<Microsoft.EntityFrameworkCore.Migrations.IMigrator>().GenerateScript();

        Assert.Contains("Snapshot", history.GetCreateScript());
        Assert.Contains("CREATE TABLE \"Notes\"", script);
        Assert.Contains("20240101000000_Notes", script);
        var snapshot = "snapshot".CompressSnapshotSource();
        // The hex form of the compressed snapshot has to appear in the provider's history insert.
        // It is matched without regard to case.
        Assert.Contains(Convert.ToHexString(snapshot), history.GetInsertScript(new HistoryRowEx("1_x", "10", snapshot)), StringComparison.OrdinalIgnoreCase);
        // The Oracle history script must not nest one HEXTORAW call inside another.
        Assert.DoesNotContain("HEXTORAW('HEXTORAW", script);
    }

    [Fact]
    public async Task Database_objects_stay_in_the_model_and_migrations_still_run()
    {
        // The database object carries a PostgreSQL dialect scope whose create and drop SQL make
        // and remove a view.
        var db = await Empty("migrate_objects", "with object", m => m.HasDatabaseObject("customer_names")
            .HasDialectScope(new(Briraria.Platform.Metadata.HbmProviderType.PostgreSQL, "create view customer_names as select 1", "drop view customer_names")));

        Assert.Equal(MigrationResult.CreatedNow, await db.GetService<IMigrationsExecutor>().MigrateAsync((DbContext)db, (false, false, null!)));
        // After migrating, the object is still part of the runtime model. Enumeration and lookup
        // by name return the same instance.
        var databaseObject = Assert.Single(db.Model.GetDatabaseObjects());
        Assert.Equal("customer_names", databaseObject.Name);
        Assert.Same(databaseObject, db.Model.FindDatabaseObject("customer_names"));
    }

    [Fact]
    public void Oracle_views_are_dropped_by_the_name_they_are_created_with()
    {
        using var provider = Host.Start(s => s.AddDbContext(Briraria.Platform.Metadata.HbmProviderType.Oracle, "User Id=none;Password=x;Data Source=localhost:1/none",
            typeof(IShopDb), typeof(ShopDb), (_, o) => o.UseModelCacheKeyGenerator(() => "oracle view"), m =>
            {
                // The HbmModel annotation is Base64 of mapping XML holding a database-object
                // scoped to SqlServer, not the Oracle provider under test.
                m.Model.SetAnnotation("HbmModel", Convert.ToBase64String("<HbmModel><hibernate-mapping><database-object><dialect-scope type=\"SqlServer\"/></database-object></hibernate-mapping></HbmModel>"u8.ToArray()));
                // The Client view has no table; its SQL comes from the Subselect annotation.
                m.Entity<Client>().ToView("clientView").HasAnnotation("Subselect", "select 1 \"Id\", 'x' \"Name\" from dual");
            }));
        var db = provider.CreateScope().ServiceProvider.GetRequiredService<IShopDb>();

        // The create script is expected to drop and create the view under the same quoted name,
        // "clientView".
        var script = db.Database.GenerateCreateScript();

        Assert.Contains("drop view \"clientView\"", script);
        Assert.Contains("CREATE VIEW \"clientView\"", script);
    }
}
