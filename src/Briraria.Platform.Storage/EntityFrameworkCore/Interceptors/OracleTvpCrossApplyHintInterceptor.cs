using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Interceptors;

/// <summary>
/// On Oracle, asks the optimizer to keep a query that CROSS APPLYs a table-valued parameter (XMLTABLE/JSON_TABLE)
/// as written, instead of unnesting the parameter's table into the outer query. Other commands pass unchanged.
/// </summary>
public class OracleTvpCrossApplyHintInterceptor : DbCommandInterceptor
{
    private const string Hint = "/*+ NO_QUERY_TRANSFORMATION */ ";

    public override InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData,
        InterceptionResult<DbDataReader> result)
    {
        AddHint(command);
        return base.ReaderExecuting(command, eventData, result);
    }

    public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command,
        CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
    {
        AddHint(command);
        return base.ReaderExecutingAsync(command, eventData, result, cancellationToken);
    }

    internal static void AddHint(DbCommand command)
    {
        // The provider is recognised by the command type's namespace, so only Oracle's ADO.NET
        // commands are changed; every other command passes through as it is.
        if (!command.GetType().FullName!.StartsWith("Oracle.", StringComparison.Ordinal)) return;

        var text = command.CommandText;
        // A command is hinted only when it has both CROSS APPLY and XMLTABLE or JSON_TABLE. The
        // check for the hint itself keeps the rewrite from running twice on a command seen again.
        if (!text.Contains("CROSS APPLY", StringComparison.OrdinalIgnoreCase)
            || !(text.Contains("XMLTABLE", StringComparison.OrdinalIgnoreCase) || text.Contains("JSON_TABLE", StringComparison.OrdinalIgnoreCase))
            || text.Contains(Hint, StringComparison.Ordinal))
            return;

        var select = text.IndexOf("SELECT ", StringComparison.OrdinalIgnoreCase);
        if (select >= 0)
            command.CommandText = text.Insert(select + "SELECT ".Length, Hint);
    }
}
