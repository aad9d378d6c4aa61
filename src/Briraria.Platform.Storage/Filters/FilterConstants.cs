/*
 * Defines the two shared string constants "And" and "Or".
 */
namespace Briraria.Platform.Storage.Filters;

public class FilterConstants
{
    public const string And = "And";
    public const string Or = "Or";
}
