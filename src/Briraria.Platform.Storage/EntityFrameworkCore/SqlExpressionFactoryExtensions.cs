/*
 * Rewrites one or two SQL operands of a string comparison into a case-insensitive form. The public
 * Upper gives unmapped constants the first string column's type mapping. It then replaces each
 * string operand with the substitute column from GetProperty, or with an UPPER call when the
 * property isn't case sensitive. The private Upper builds that call and works out its nullability.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Briraria.Platform.Storage.Comparision;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Oracle.EntityFrameworkCore.Query.Internal;

namespace Briraria.Platform.Storage.EntityFrameworkCore
{
    public static class SqlExpressionFactoryExtensions
    {
        private static SqlFunctionExpression Upper(this ISqlExpressionFactory expressionFactory, SqlExpression instance, bool nullableParameter)
        {
            // Unknown expression kinds count as nullable; columns, constants and parameters narrow
            // this below.
            var nullable = true;
            var column = instance.GetStringColumnExpression();
            if (column != null)
                nullable = column.IsNullable;
            else if (instance is SqlConstantExpression constant)
            {
                nullable = constant.Value == null;
                // Oracle stores an empty string as NULL, so an empty string constant is marked
                // nullable there too.
                if (constant.Value is string value &&
                    expressionFactory is OracleSqlExpressionFactory)
                    nullable = string.IsNullOrEmpty(value);
            }
            else if (instance is SqlParameterExpression)
                nullable = nullableParameter;
            // The false flag stops nullability from being derived from the argument, so only the
            // value computed above applies.
            return (SqlFunctionExpression)expressionFactory.Function("UPPER", new[] { instance }, nullable, new[] { false },
                instance.Type, instance.TypeMapping);
        }

        public static IReadOnlyList<SqlExpression> Upper(this ISqlExpressionFactory expressionFactory,
            IReadOnlyList<SqlExpression> expressions, bool nullableParameter)
        {
            var args = expressions.ToArray();
            // Takes the type mapping of the first operand that has a string column, so a constant
            // such as 'abc' compared with that column is rendered with the column's type.
            var typeMapping = args.Select(a => a.GetStringColumnExpression())
                .ToArray().FirstOrDefault(c => c != null)?.TypeMapping;
            if (typeMapping != null)
            {
                for (var i = 0; i < args.Length; i++)
                    if (args[i] is SqlConstantExpression constant && args[i].TypeMapping == null)
                        args[i] = new SqlConstantExpression(constant.Value, constant.Type, typeMapping);
            }

            // fix the first argument
            SqlExpression caseInSensitiveArg1 = null;
            // A string operand changes only when a property is found: a plain column takes the
            // substitute column, otherwise a case-insensitive property gets UPPER. Null here means
            // unchanged.
            if (args[0].Type.UnwrapNullableType() == typeof(string))
            {
                var stringProperty = args[0].GetStringColumnExpression().GetProperty(out var changedColumn);
                if (stringProperty != null)
                    if (changedColumn != null && args[0] is ColumnExpression)
                        caseInSensitiveArg1 = changedColumn;
                    else if (!stringProperty.IsCaseSensitive())
                        caseInSensitiveArg1 = expressionFactory.Upper(args[0], nullableParameter);
            }

            // With one argument, an unchanged operand is returned as is. Arguments past the second
            // are never used.
            if (args.Length == 1)
            {
                caseInSensitiveArg1 ??= args[0];
                return new []{caseInSensitiveArg1};
            }

            // fix the second argument
            SqlExpression caseInSensitiveArg2 = null;
            if (args[1].Type.UnwrapNullableType() == typeof(string))
            {
                var stringProperty = args[1].GetStringColumnExpression().GetProperty(out var changedColumn);
                if (stringProperty != null)
                    if (changedColumn != null && args[1] is ColumnExpression)
                        caseInSensitiveArg2 = changedColumn;
                    else if (!stringProperty.IsCaseSensitive())
                        caseInSensitiveArg2 = expressionFactory.Upper(args[1], nullableParameter);
            }

            // If only one side changed, the other is wrapped in UPPER so both sides match in form;
            // e.g. UPPER(Name) against 'abc' yields UPPER(Name) and UPPER('abc'). If neither
            // changed, the originals return.
            if (caseInSensitiveArg1 == null)
            {
                if (caseInSensitiveArg2 == null)
                {
                    caseInSensitiveArg1 = args[0];
                    caseInSensitiveArg2 = args[1];
                }
                else
                    caseInSensitiveArg1 = expressionFactory.Upper(args[0], nullableParameter);
            }
            else if (caseInSensitiveArg2 == null)
                caseInSensitiveArg2 = expressionFactory.Upper(args[1], nullableParameter);
            return new []{caseInSensitiveArg1, caseInSensitiveArg2};
        }
    }
}
