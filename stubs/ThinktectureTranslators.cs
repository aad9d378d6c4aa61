// Stand-in for the method-call translator plugins of Thinktecture.EntityFrameworkCore: this library calls
// none of their methods, so each plugin offers no translator and EF Core's own translators do the work.
using Microsoft.EntityFrameworkCore.Query;

namespace Thinktecture.EntityFrameworkCore.Query.ExpressionTranslators;

public class RelationalMethodCallTranslatorPlugin : IMethodCallTranslatorPlugin
{
    public IEnumerable<IMethodCallTranslator> Translators { get; } = [];
}

public class SqlServerMethodCallTranslatorPlugin : RelationalMethodCallTranslatorPlugin;

public class NpgsqlMethodCallTranslatorPlugin : RelationalMethodCallTranslatorPlugin;

public class OracleMethodCallTranslatorPlugin : RelationalMethodCallTranslatorPlugin;
