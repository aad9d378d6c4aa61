/*
 * Decides whether two column operations describe the same column definition, without looking at
 * column or table names. Column type, default SQL and computed SQL must match case-insensitively,
 * with the two SQL strings first passed through their Clean extensions. Nullability, comment and
 * collation must match exactly.
 */
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public class ColumnOperationComparer : IEqualityComparer<ColumnOperation>
{
	public static readonly ColumnOperationComparer Default = new ColumnOperationComparer();

	private ColumnOperationComparer()
	{
	}

	public bool Equals(ColumnOperation? x, ColumnOperation? y)
	{
		if (ReferenceEquals(x, y))
		{
			return true;
		}

		if (x is null || y is null)
		{
			return false;
		}

		return string.Equals(x.ColumnType, y.ColumnType, StringComparison.InvariantCultureIgnoreCase) &&
			x.IsNullable == y.IsNullable &&
			string.Equals(x.DefaultValueSql?.CleanDefaultValueSql(), y.DefaultValueSql?.CleanDefaultValueSql(), StringComparison.InvariantCultureIgnoreCase) &&
			string.Equals(x.ComputedColumnSql?.CleanComputedColumnSql(), y.ComputedColumnSql?.CleanComputedColumnSql(), StringComparison.InvariantCultureIgnoreCase) &&
			x.Comment == y.Comment &&
			x.Collation == y.Collation;
	}

	/// <summary>
	/// Hashes the same normalized values that Equals compares, using the same case-insensitive
	/// comparer for strings, so equal operations always get equal hashes. Comment is left out of
	/// the hash, which only makes collisions more likely.
	/// </summary>
	public int GetHashCode(ColumnOperation obj)
	{
		var hash = new HashCode();
		hash.Add(obj.ColumnType, StringComparer.InvariantCultureIgnoreCase);
		hash.Add(obj.IsNullable);
		hash.Add(obj.DefaultValueSql?.CleanDefaultValueSql(), StringComparer.InvariantCultureIgnoreCase);
		hash.Add(obj.ComputedColumnSql?.CleanComputedColumnSql(), StringComparer.InvariantCultureIgnoreCase);
		hash.Add(obj.Collation);
		return hash.ToHashCode();
	}
}
