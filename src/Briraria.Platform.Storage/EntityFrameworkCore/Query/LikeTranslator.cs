/*
 * Translates both EF.Functions.Like overloads into a SQL LIKE, after passing the match expression
 * and pattern through the factory's Upper helper with its flag set to true. Any other method
 * returns null, so other translators can try it.
 */
using System.Collections.Generic;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Query
{
    public class LikeTranslator : IMethodCallTranslator
    {
        /// <summary>
        /// Resolved once by reflection; Translate compares the incoming method against these two
        /// exact overloads.
        /// </summary>
        private static readonly MethodInfo _methodInfo
            = typeof(DbFunctionsExtensions).GetRuntimeMethod("Like", new[]
            {
                typeof(DbFunctions),
                typeof(string),
                typeof(string)
            })!;

        private static readonly MethodInfo _methodInfoWithEscape
            = typeof(DbFunctionsExtensions).GetRuntimeMethod("Like", new[]
            {
                typeof(DbFunctions),
                typeof(string),
                typeof(string),
                typeof(string)
            })!;

        private readonly ISqlExpressionFactory _sqlExpressionFactory;

        public LikeTranslator(ISqlExpressionFactory sqlExpressionFactory)
        {
            _sqlExpressionFactory = sqlExpressionFactory;
        }

        public virtual SqlExpression? Translate(SqlExpression instance, MethodInfo method,
            IReadOnlyList<SqlExpression> arguments, IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            if (Equals(method, _methodInfo))
            {
                // arguments[0] is the DbFunctions instance of the extension method, so the match
                // expression and pattern are arguments 1 and 2.
                var args = _sqlExpressionFactory.Upper(new[] { arguments[1], arguments[2] }, true);
                return _sqlExpressionFactory.Like(args[0], args[1]);
            }

            if (Equals(method, _methodInfoWithEscape))
            {
                var args = _sqlExpressionFactory.Upper(new[] { arguments[1], arguments[2] }, true);
                // The escape character in arguments[3] is passed through without Upper.
                return _sqlExpressionFactory.Like(args[0], args[1], arguments[3]);
            }

            return null;
        }
    }
}
