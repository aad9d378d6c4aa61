/*
 * Flips a sort direction: Asc becomes Desc, and any other value becomes Asc.
 */
namespace Briraria.Platform.Storage.Ordering;

public static class SortDirectionExtensions
{
    public static SortDirection Invert(this SortDirection direction)
    {
        return direction == SortDirection.Asc ? SortDirection.Desc : SortDirection.Asc;
    }
}
