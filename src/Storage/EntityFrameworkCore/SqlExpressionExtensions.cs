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
        upperColumnExpression = null;
        if (expression is ColumnExpression columnExpression)
        {
            var tableExpression = columnExpression.GetTableExpression();
            if (tableExpression == null)
            {
                return null;
            }

            var table = tableExpression.Table;

            var column = table.FindColumn(columnExpression.Name);
            if (column != null)
            {
                var property = column.PropertyMappings.FirstOrDefault()?.Property;
                var upperPropertyRef = property.GetUpperPropertyRef();
                if (upperPropertyRef != null)
                {
                    var storeObject = Microsoft.EntityFrameworkCore.Metadata.StoreObjectIdentifier.Table(table.Name, table.Schema);
                    
                    foreach (var entityType in table.EntityTypeMappings)
                    {
                        var upperProperty = entityType.TypeBase.FindProperty(upperPropertyRef);
                        
                        if (upperProperty != null)
                        {
                            String upperPropertyColumnName = upperProperty.GetColumnName(in storeObject);

                            var upperColumn = table.FindColumn(upperPropertyColumnName);
                            var table2 = SqlExtensions.Private<Expression>(columnExpression, "_table");
                            upperColumnExpression = CreateColumnExpression(columnExpression, upperProperty, upperColumn, table2, upperProperty.IsNullable);
                            break;
                        }
                    }
                }
                return property;
            }
        }

        return null;
    }
    private static ColumnExpression CreateColumnExpression(ColumnExpression columnExpression, params object[] args)
    {
        var constructorInfo = columnExpression.GetType().GetConstructors().First();
    
        var newExpression = (ColumnExpression)constructorInfo.Invoke(args);
        return newExpression;
    }
    
    internal static ColumnExpression GetStringColumnExpression(this SqlExpression sqlExpression)
    {
        var existsColumnRemovingVisitor = new StringColumnExpressionVisitor();
        existsColumnRemovingVisitor.Visit(sqlExpression);
        return existsColumnRemovingVisitor.StringColumnExpression;
    }

    internal static TableExpression GetTableExpression(this ColumnExpression columnExpression)
    {
        var tableExpressionEncounterVisitor = new TableExpressionVisitor(columnExpression.Name);
        tableExpressionEncounterVisitor.Visit(columnExpression.Table);
        return tableExpressionEncounterVisitor.TableExpression;
    }
}
