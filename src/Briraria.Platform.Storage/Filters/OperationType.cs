/*
 * Names the filter operations, covering equality, null tests, list membership, ordering, string
 * matching, full text, Any, All, None, HasFlag and Count.
 */
namespace Briraria.Platform.Storage.Filters;

public enum OperationType
{
    Equal,
    NotEqual,
    IsNull,
    IsNullOrEmpty,
    In,
    NotIn,
    Less,
    LessOrEqual,
    Greater,
    GreaterOrEqual,
    Contains,
    NotContains,
    StartsWith,
    NotStartsWith,
    EndsWith,
    NotEndsWith,
    Like,
    NotLike,
    FullText,
    Any,
    All,
    None,
    HasFlag,
    Count
}
