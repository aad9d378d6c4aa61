/*
 * Walks a SQL expression tree to find a table that defines the column name given to the
 * constructor.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Thinktecture.EntityFrameworkCore.Query;

namespace Briraria.Platform.Storage.EntityFrameworkCore
{
    public class TableExpressionVisitor : DefaultSqlExpressionVisitor
    {
        /// <summary>
        /// After a visit this holds the last matching table, or null if no table has the column.
        /// </summary>
        public TableExpression TableExpression;

        private readonly string _columnName;

        public TableExpressionVisitor(string columnName)
        {
            _columnName = columnName;
        }

        protected override Expression VisitTable(TableExpression tableExpression)
        {
            // Matching is by column name only, so every table with that name overwrites the
            // earlier match.
            if (tableExpression.Table.FindColumn(_columnName) != null)
                TableExpression = tableExpression;
            return base.VisitTable(tableExpression);
        }
    }
}
