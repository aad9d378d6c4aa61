/*
 * Compiles the C# migration sources in the configured code folder into a library assembly written
 * to the configured path. CompileMigrationAssemblyAsync reads MigrationOptions from configuration
 * and gathers metadata references from the loaded assemblies. It adds a fixed set of references
 * covering EF Core, the runtime, the platform metadata assembly, the context's assembly and the
 * database provider. It then parses each source file and emits the compilation. Any compile error
 * is logged and then thrown as one exception.
 */
using Briraria.Platform.Common.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Reflection;
using System.Runtime;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public class MigrationAssemblyCompiler : IMigrationAssemblyCompiler
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<MigrationAssemblyCompiler> _logger;

    public MigrationAssemblyCompiler(IConfiguration configuration, ILogger<MigrationAssemblyCompiler> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    public async Task CompileMigrationAssemblyAsync(DbContext context, CancellationToken cancellationToken = default)
    {
        var migrationOptions = _configuration.GetSection("MigrationOptions").Get<MigrationOptions>();

        var references = new List<MetadataReference>();
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Only loaded assemblies accepted by the IsReferenceAssembly extension become
            // references, and each needs a file Location because references are created from
            // files.
            if (assembly.IsReferenceAssembly())
            {
                references.Add(MetadataReference.CreateFromFile(assembly.Location));
            }
        }

        var sources = new List<SyntaxTree>();
        var files = Enumerable.Empty<string>();
        // If the folder is missing, the source list stays empty and the compile still runs.
        // GetFiles reads only the folder's top level.
        if (Directory.Exists(migrationOptions.CodeFolder))
        {
            files = Directory.GetFiles(migrationOptions.CodeFolder, "*.cs") ;
        }

        foreach (var file in files) 
        {
            await using var stream = File.OpenRead(file);
            // Passing the file path lets diagnostics name the source file they came from.
            var syntaxTree = CSharpSyntaxTree.ParseText(SourceText.From(stream), path: file);
            sources.Add(syntaxTree);
        }

        // An EF Core provider's Name is its assembly name, so this loads that assembly so it can
        // be added as a reference below.
        var providerAssembly = Assembly.Load(new AssemblyName(context.GetService<IDatabaseProvider>().Name));

        references.AddRange(new[]
        {
            MetadataReference.CreateFromFile(typeof(MigrationBuilder).GetTypeInfo().Assembly.Location),
            MetadataReference.CreateFromFile(typeof(ModelBuilder).GetTypeInfo().Assembly.Location),
            MetadataReference.CreateFromFile(typeof(System.Action).GetTypeInfo().Assembly.Location),
            MetadataReference.CreateFromFile(typeof(AssemblyTargetedPatchBandAttribute).GetTypeInfo().Assembly.Location),
            MetadataReference.CreateFromFile(typeof(System.Linq.Expressions.BinaryExpression).GetTypeInfo().Assembly.Location),
            MetadataReference.CreateFromFile(Assembly.Load(new AssemblyName("netstandard")).Location),
            MetadataReference.CreateFromFile(typeof(Briraria.Platform.Metadata.HbmProviderType).GetTypeInfo().Assembly.Location),
            MetadataReference.CreateFromFile(context.GetType().GetTypeInfo().Assembly.Location),
            MetadataReference.CreateFromFile(providerAssembly.Location),
        });
        var csDefaultOptions = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary);

        var compilation = CSharpCompilation.Create(migrationOptions.AssemblyName, options: csDefaultOptions)
            .AddReferences(references)
            .AddSyntaxTrees(sources);

        // Writes the assembly straight to AssemblyPath. Warnings do not fail the emit; only
        // error-severity diagnostics are reported below.
        var emitResult = compilation.Emit(migrationOptions.AssemblyPath, cancellationToken: cancellationToken);
        if (!emitResult.Success)
        {
            var errors = emitResult.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
            foreach (var error in errors)
            {
                _logger.LogError("{Error}", error);
            }
            // Each error has already been logged on its own; the thrown message joins them all,
            // one per line.
            throw new Exception(string.Join(Environment.NewLine, errors));
        }
    }
}
