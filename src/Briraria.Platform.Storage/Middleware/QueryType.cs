/*
 * Kinds of terminal query operation: tests, counts, single-element fetches and materializations.
 */
namespace Briraria.Platform.Storage.Middleware;

public enum QueryType
{
    Any,
    All,
    Count,
    LongCount,
    First,
    FirstOrDefault,
    Last,
    LastOrDefault,
    Single,
    SingleOrDefault,
    List,
    Array,
    Load,
}
