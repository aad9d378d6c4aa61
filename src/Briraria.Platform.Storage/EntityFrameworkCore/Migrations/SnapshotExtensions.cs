/*
 * Turns snapshot C# source into gzip bytes for storage and back, compiles such source in memory
 * into a live ModelSnapshot, and normalizes default and computed column SQL read from a database
 * so it can be compared with the model's. Both SQL cleaners share StripParentheses, which removes
 * only parentheses that wrap the whole text.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Briraria.Platform.Common.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

/// <summary>
/// Storing, reading and compiling the model snapshots that the history rows keep.
/// </summary>
public static class SnapshotExtensions
{
    public static byte[] CompressSnapshotSource(this string snapshotSource)
    {
        using var output = new MemoryStream();
        // The gzip stream is disposed before ToArray so its final block and trailer are written to
        // the output.
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            gzip.Write(Encoding.UTF8.GetBytes(snapshotSource));
        return output.ToArray();
    }

    public static string? DecompressSnapshotSource(this byte[]? compressed)
    {
        if (compressed is null) return null;
        using var gzip = new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress);
        using var reader = new StreamReader(gzip, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>Compiles a snapshot's C# source in memory and creates its <see cref="ModelSnapshot"/>.</summary>
    public static ModelSnapshot CompileSnapshot(this Assembly migrationsAssembly, Assembly contextAssembly, string source)
    {
        // References are the loaded assemblies plus the two given ones that have a file on disk,
        // each location taken once.
        var references = AppDomain.CurrentDomain.GetAssemblies()
            .Append(migrationsAssembly).Append(contextAssembly)
            .Where(a => a.IsReferenceAssembly())
            .Select(a => a.Location).Distinct()
            .Select(location => (MetadataReference)MetadataReference.CreateFromFile(location));

        var compilation = CSharpCompilation.Create("Snapshot_" + Guid.NewGuid().ToString("N"),
            [CSharpSyntaxTree.ParseText(source)], references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

        using var stream = new MemoryStream();
        var result = compilation.Emit(stream);
        if (!result.Success)
            throw new InvalidOperationException(string.Join(Environment.NewLine,
                result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error)));

        var assembly = Assembly.Load(stream.ToArray());
        // Single throws unless the compiled source defines exactly one non-abstract ModelSnapshot
        // type.
        var snapshotType = assembly.GetTypes().Single(t => typeof(ModelSnapshot).IsAssignableFrom(t) && !t.IsAbstract);
        return (ModelSnapshot)Activator.CreateInstance(snapshotType)!;
    }

    /// <summary>A column default as written in the model, whatever wrapping the database adds ("((0))", "'a'::text").</summary>
    public static string CleanDefaultValueSql(this string sql) => StripParentheses(Regex.Replace(sql, @"::[\w ]+(\(\d+\))?$", string.Empty).Trim());

    /// <summary>A computed column's SQL without the parentheses and blanks that the database adds.</summary>
    public static string CleanComputedColumnSql(this string sql) => StripParentheses(sql.Trim());

    private static string StripParentheses(string sql)
    {
        // Example: ((0)) becomes (0) and then 0; a default read as 'x'::character varying(10) has
        // already lost its cast in CleanDefaultValueSql.
        while (sql.Length > 1 && sql[0] == '(' && sql[^1] == ')' && Encloses(sql))
            sql = sql[1..^1].Trim();
        return sql;
    }

    /// <summary>
    /// True when the parenthesis at index 0 closes only at the last character: for (a)+(b) depth
    /// reaches 0 at index 2, so the text is kept.
    /// </summary>
    private static bool Encloses(string sql)
    {
        var depth = 0;
        for (var i = 0; i < sql.Length - 1; i++)
        {
            depth += sql[i] switch { '(' => 1, ')' => -1, _ => 0 };
            if (depth == 0) return false;
        }
        return true;
    }
}
