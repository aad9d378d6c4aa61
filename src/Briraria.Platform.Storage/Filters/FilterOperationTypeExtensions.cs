/*
 * Classifies OperationType values as existence or count operations, and maps existence operations
 * onto enumerable method names. None maps to "Any", and ProcessEnumerableCall then wraps that call
 * in Not, so None is built as not-Any. Any and All pass through ProcessEnumerableCall unchanged.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Briraria.Platform.Storage.Filters;

public static class FilterOperationTypeExtensions
{
    private static readonly OperationType[] _existanceOperationTypes = [OperationType.Any, OperationType.All, OperationType.None];
    private static readonly OperationType[] _countOperationTypes = [OperationType.Count];

    public static bool IsExistance(this OperationType operationType)
        => _existanceOperationTypes.Contains(operationType);

    public static bool IsCount(this OperationType operationType)
        => _countOperationTypes.Contains(operationType);

    /// <summary>
    /// Only Any, All and None are accepted; any other value throws NotImplementedException carrying
    /// the value's name.
    /// </summary>
    public static string ToExistanceMethodName(this OperationType existanceOperationType)
        => existanceOperationType switch
        {
            OperationType.Any => "Any",
            OperationType.All => "All",
            OperationType.None => "Any",
            _ => throw new NotImplementedException(existanceOperationType.ToString())
        };

    public static Expression ProcessEnumerableCall(this OperationType existanceOperationType, Expression call)
        => existanceOperationType switch
        {
            OperationType.None => Expression.Not(call),
            _ => call,
        };
}
