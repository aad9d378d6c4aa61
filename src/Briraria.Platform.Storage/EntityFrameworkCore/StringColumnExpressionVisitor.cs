/*
 * Finds a column of type string or nullable string anywhere in a SQL expression tree while the
 * default visitor walks it.
 */
using System.Linq.Expressions;
using Briraria.Platform.Storage.Comparision;
using Thinktecture.EntityFrameworkCore.Query;

namespace Briraria.Platform.Storage.EntityFrameworkCore
{
    internal class StringColumnExpressionVisitor : DefaultSqlExpressionVisitor
    {
        /// <summary>
        /// Each match overwrites this field, so after a visit it holds the last one found, or null
        /// if none.
        /// </summary>
        public Microsoft.EntityFrameworkCore.Query.SqlExpressions.ColumnExpression StringColumnExpression;

        protected override Expression VisitColumn(Microsoft.EntityFrameworkCore.Query.SqlExpressions.ColumnExpression columnExpression)
        {
            if (columnExpression.Type.UnwrapNullableType() == typeof(string))
                StringColumnExpression = columnExpression;
            return base.VisitColumn(columnExpression);
        }
    }
}
