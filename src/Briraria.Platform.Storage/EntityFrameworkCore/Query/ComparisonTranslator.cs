/*
 * Translates two-argument comparison method calls in EF Core queries into SQL binary comparisons.
 * Translate accepts only bool-returning calls named GreaterThan, LessThan, GreaterThanOrEqual or
 * LessThanOrEqual whose two arguments share a type once nullable is unwrapped. It passes those
 * arguments through the factory's Upper call and builds the operator from the method name.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Briraria.Platform.Storage.Comparision;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Query
{
	/// <inheritdoc />
	public class ComparisonTranslator : IMethodCallTranslator
	{
		private readonly ISqlExpressionFactory _expressionFactory;

		/// <inheritdoc />
		public ComparisonTranslator(ISqlExpressionFactory expressionFactory)
		{
			_expressionFactory = expressionFactory;
		}

		/// <inheritdoc />
		public SqlExpression Translate(
			SqlExpression instance,
			MethodInfo method,
			IReadOnlyList<SqlExpression> arguments,
			IDiagnosticsLogger<DbLoggerCategory.Query> logger)
		{
			if (method.ReturnType == typeof(bool))
			{
				SqlExpression? leftExpr = null;
				SqlExpression? rightExpr = null;

				if ((method.Name == "GreaterThan" ||
				     method.Name == "LessThan" ||
				     method.Name == "GreaterThanOrEqual" ||
				     method.Name == "LessThanOrEqual"))
				{
					// A pair such as int? and int passes because both unwrap to int, while int and
					// long does not, so that call stays untranslated.
					if ((arguments.Count == 2) && (arguments[0].Type.UnwrapNullableType() == arguments[1].Type.UnwrapNullableType()))
					{
						leftExpr = arguments[0];
						rightExpr = arguments[1];
					}
				}

				if (leftExpr != null && rightExpr != null)
				{
					var newArguments = _expressionFactory.Upper(arguments, true);
					// Each of the four accepted names is also an ExpressionType member, so
					// LessThanOrEqual parses to ExpressionType.LessThanOrEqual.
					if (Enum.TryParse<ExpressionType>(method.Name, out var expressionType))
					{
						return _expressionFactory.MakeBinary(expressionType, newArguments[0],
							newArguments[1], null)!;
					}
				}
			}

			// Null tells EF Core that this translator does not handle the call.
			return null;
		}
	}
}
