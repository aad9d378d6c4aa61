/*
 * Maps SQL expressions from EF Core query translation back to model properties. GetProperty
 * resolves a column to its property and, when that property names another one through
 * UpperPropertyRef, builds an expression for that other column. GetStringColumnExpression hands
 * the expression to a visitor and returns what it recorded.
 */
using System.Linq.Expressions;
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace Briraria.Platform.Storage.EntityFrameworkCore;

public static class SqlExpressionExtensions
{
    public static IProperty GetProperty(this SqlExpression expression, out ColumnExpression upperColumnExpression)
    {
        // The out value stays null unless the annotation, the named property and its column are
        // all found.
        upperColumnExpression = null;
        if (expression is ColumnExpression { Column: { } column } columnExpression)
        {
            // Only the first property mapping is used when several properties share the column.
            var property = column.PropertyMappings.FirstOrDefault()?.Property;
            var upperPropertyRef = property?.GetUpperPropertyRef();
            if (upperPropertyRef != null)
            {
                var upperProperty = property.DeclaringType.FindProperty(upperPropertyRef);
                var upperColumn = upperProperty == null ? null : column.Table.FindColumn(upperProperty);
                // Reusing the source column's table alias makes the new column refer to the same
                // table instance in the query.
                if (upperColumn != null)
                    upperColumnExpression = new ColumnExpression(upperColumn.Name, columnExpression.TableAlias, upperColumn,
                        upperProperty.ClrType, upperColumn.PropertyMappings.First().TypeMapping, upperProperty.IsNullable);
            }
            return property;
        }

        // Any expression other than a column with mapping metadata gives null.
        return null;
    }

    internal static ColumnExpression GetStringColumnExpression(this SqlExpression sqlExpression)
    {
        var visitor = new StringColumnExpressionVisitor();
        visitor.Visit(sqlExpression);
        return visitor.StringColumnExpression;
    }
}
