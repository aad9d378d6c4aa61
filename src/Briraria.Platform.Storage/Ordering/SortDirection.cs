/*
 * Ascending or descending sort order; Asc is the default value.
 */
namespace Briraria.Platform.Storage.Ordering;

public enum SortDirection
{
    Asc,
    Desc,
}
