namespace Briraria.Platform.Storage.EntityFrameworkCore.Interceptors;

using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Diagnostics;

/// <summary>
/// Normalizes EF Core TVP parameter names to prevent SQL Server plan cache explosion.
/// </summary>
/// <remarks>
/// <para>
/// EF Core generates non-deterministic parameter names (e.g., p2f961af2d68d4ae9be4d6caf226addf0)
/// for TVP parameters. When parameterizing ad-hoc SQL, SQL Server uses the literal names in the
/// query text, causing each unique GUID to create a distinct cached plan entry.
/// </para>
/// <para>
/// This interceptor intercepts commands before execution and replaces GUID-based names with
/// deterministic equivalents. For example, 'p2f961af2d68d4ae9be4d6caf226addf0' becomes 'tvp_0',
/// 'p8a3b4f5c6d7e8f9a0b1c2d3e4f5a6b7c8' becomes 'tvp_1', etc. Sequential numbering ensures the
/// same query generates the same plan cache entry with parameters in the same order.
/// </para>
/// <para>
/// The Regex pattern `p[0-9a-f]{16}` matches exactly 16 hex characters after 'p' and skips the
/// leading digit from EF Core's 17-character name format. This avoids false positives from
/// user data or stored procedure internals while handling our controlled TVP parameter format.
/// </para>
/// </remarks>
public partial class TvpParameterNormalizationInterceptor : DbCommandInterceptor
{
    // Regex: 'p' followed by exactly 16 hex chars (skipping EF's leading digit).
    // This is more specific than \w+ and won't match procedure internal variables.
    private static readonly Regex TvpParameterPattern = TvpNameRegex();

    /// <inheritdoc />
    public override InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result)
    {
        // The result passes back unchanged, so execution goes on. Only the parameter names and the
        // SQL text change.
        NormalizeParameters(command);
        return result;
    }

    /// <inheritdoc />
    public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
    {
        NormalizeParameters(command);
        return ValueTask.FromResult(result);
    }

    private void NormalizeParameters(DbCommand command)
    {
        // Maps each old name to its new one. Numbering follows parameter order, so the same
        // command shape always gets tvp_0, tvp_1 and so on.
        var paramMap = new Dictionary<string, string>();
        var index = 0;

        foreach (DbParameter param in command.Parameters)
        {
            // The match is not anchored. Whatever comes before it (the provider prefix) is kept,
            // and everything from the match on is replaced: "@p0123456789abcdef" becomes "@tvp_0".
            var match = TvpParameterPattern.Match(param.ParameterName);
            if (match.Success)
            {
                // the provider's prefix ('@') stays
                var newName = param.ParameterName[..match.Index] + $"tvp_{index++}";
                paramMap[param.ParameterName] = newName;
                param.ParameterName = newName;
            }
        }

        var text = command.CommandText;
        // The SQL text is rewritten with the same map, so the text and the parameter collection
        // keep using the same names.
        foreach (var kvp in paramMap)
        {
            text = text.Replace(kvp.Key, kvp.Value);
        }
        command.CommandText = text;
    }

    /// <summary>
    /// Only lowercase hex digits match.
    /// </summary>
    [GeneratedRegex("p[0-9a-f]{16}", RegexOptions.Compiled)]
    private static partial Regex TvpNameRegex();
}
