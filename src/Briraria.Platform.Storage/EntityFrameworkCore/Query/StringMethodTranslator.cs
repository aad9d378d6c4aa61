/*
 * Wraps another method-call translator and changes only how some string methods are translated.
 * For the single-string overloads of StartsWith, Contains and EndsWith, the instance and argument
 * go through the factory's Upper helper and are then handed, with the original method, to the
 * wrapped translator. For the static two-string Equals it builds an SQL equality over both
 * arguments after Upper. Every other call goes straight to the wrapped translator.
 */
using System.Collections.Generic;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using ExpressionType = System.Linq.Expressions.ExpressionType;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Query
{
    public class StringMethodTranslator : IMethodCallTranslator
    {
        private static readonly MethodInfo _equalsWithMethodInfo
            = typeof(string).GetRuntimeMethod(nameof(string.Equals), new[] { typeof(string), typeof(string) })!;

        private static readonly MethodInfo _startsWithMethodInfo
            = typeof(string).GetRuntimeMethod(nameof(string.StartsWith), new[] { typeof(string) })!;

        private static readonly MethodInfo _containsMethodInfo
            = typeof(string).GetRuntimeMethod(nameof(string.Contains), new[] { typeof(string) })!;

        private static readonly MethodInfo _endsWithMethodInfo
            = typeof(string).GetRuntimeMethod(nameof(string.EndsWith), new[] { typeof(string) })!;

        private readonly ISqlExpressionFactory _expressionFactory;
        private readonly IMethodCallTranslator _translator;

        public StringMethodTranslator(ISqlExpressionFactory expressionFactory, IMethodCallTranslator translator)
        {
            _expressionFactory = expressionFactory;
            _translator = translator;
        }

        public SqlExpression? Translate(
            SqlExpression instance, MethodInfo method, IReadOnlyList<SqlExpression> arguments, IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            // Overloads taking a char or a StringComparison are different MethodInfo objects, so
            // they fall through to the wrapped translator unchanged.
            if (_startsWithMethodInfo.Equals(method) || _containsMethodInfo.Equals(method) || _endsWithMethodInfo.Equals(method))
            {
                var args = _expressionFactory.Upper(new[] { instance, arguments[0] }, false);
                return _translator.Translate(args[0], method, new[] { args[1] }, logger);
            }

            if (_equalsWithMethodInfo.Equals(method))
            {
                var args = _expressionFactory.Upper(arguments, true);
                // No type mapping is passed to MakeBinary, and the Upper flag here is true, unlike
                // the false used for StartsWith, Contains and EndsWith.
                return _expressionFactory.MakeBinary(ExpressionType.Equal, args[0], args[1], null);
            }

            return _translator.Translate(instance, method, arguments, logger);
        }
    }
}
