/*
 * Holds the text to search for; both constructors leave Options null.
 */
namespace Briraria.Platform.Storage.Filters;

public class FullTextTargetSet
{
    public string Value { get; set; }
    public FullTextQueryOptions Options { get; set; }

    public FullTextTargetSet()
    {
    }

    public FullTextTargetSet(string value)
    {
        Value = value;
    }
}
