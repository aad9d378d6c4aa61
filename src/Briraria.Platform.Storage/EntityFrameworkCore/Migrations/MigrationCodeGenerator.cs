/*
 * Scaffolds a new EF Core migration for a running context and writes its code files to disk.
 * GenerateMigrationCodeAsync builds a private design-time service container from the context and
 * its database provider. It asks MigrationsScaffolder for a migration with a unique name. It then
 * writes the migration, designer and snapshot code into the configured code folder, which is the
 * same folder MigrationAssemblyCompiler reads source files from.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations.Design;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public class MigrationCodeGenerator : IMigrationCodeGenerator
{
    private readonly IConfiguration _configuration;
    private readonly IMigrationNameGenerator _migrationNameGenerator;
    private readonly ILogger<MigrationCodeGenerator> _logger;

    public MigrationCodeGenerator(IConfiguration configuration, IMigrationNameGenerator migrationNameGenerator, ILogger<MigrationCodeGenerator> logger)
    {
        _configuration = configuration;
        _migrationNameGenerator = migrationNameGenerator;
        _logger = logger;
    }
    public async Task GenerateMigrationCodeAsync(DbContext context, CancellationToken cancellationToken)
    {
        var migrationOptions = _configuration.GetSection("MigrationOptions").Get<MigrationOptions>();
        var type = context.GetType();

        // A fresh container, separate from the application's, holding EF design-time services plus
        // those derived from this context instance.
        var services = new ServiceCollection()
            .AddEntityFrameworkDesignTimeServices()
            .AddSingleton<MigrationsScaffolder>()
            .AddDbContextDesignTimeServices(context);

        var providerAssembly = Assembly.Load(new AssemblyName(context.GetService<IDatabaseProvider>().Name));
        // The provider assembly must carry DesignTimeProviderServicesAttribute; the type it names
        // is instantiated and adds the provider's design-time services.
        var providerAttribute = providerAssembly.GetCustomAttribute<DesignTimeProviderServicesAttribute>()!;
        ((IDesignTimeServices)Activator.CreateInstance(providerAssembly.GetType(providerAttribute.TypeName, throwOnError: true)!)!)
            .ConfigureDesignTimeServices(services);
        // Registered after the provider's services so that, when a single ICSharpHelper is
        // resolved, this last registration wins over any earlier one.
        services.AddSingleton<ICSharpHelper, CSharpHelperEx>();

        var scaffolder = services.BuildServiceProvider().GetRequiredService<MigrationsScaffolder>();
        var migrationName = _migrationNameGenerator.GenerateUniqueMigrationName(context, migrationOptions.Name);
        // The migration is placed in the context type's namespace, extended by the configured
        // sub-namespace.
        var migration = scaffolder.ScaffoldMigration(migrationName, type.Namespace!, migrationOptions.SubNamespace);
     
        if (!Directory.Exists(migrationOptions.CodeFolder)) 
        {
            Directory.CreateDirectory(migrationOptions.CodeFolder);
        }
        var migrationCodePath = Path.Combine(migrationOptions.CodeFolder, migration.MigrationId + migration.FileExtension);
        _logger.LogInformation("Writing {MigrationCode}", migrationCodePath);
        await File.WriteAllTextAsync(migrationCodePath, migration.MigrationCode, cancellationToken);

        var migrationDesignerCodePath = Path.Combine(migrationOptions.CodeFolder, migration.MigrationId + ".Designer" + migration.FileExtension);
        _logger.LogInformation("Writing {MetadataCode}", migrationDesignerCodePath);
        await File.WriteAllTextAsync(migrationDesignerCodePath, migration.MetadataCode, cancellationToken);

        // The snapshot file is named after the snapshot rather than the migration id, so whenever
        // the name repeats, WriteAllTextAsync replaces the previous snapshot file on each run.
        var migrationSnapshotCodePath = Path.Combine(migrationOptions.CodeFolder, migration.SnapshotName + migration.FileExtension);
        _logger.LogInformation("Writing {SnapshotCode}", migrationSnapshotCodePath);
        await File.WriteAllTextAsync(migrationSnapshotCodePath, migration.SnapshotCode, cancellationToken);
    }
}
