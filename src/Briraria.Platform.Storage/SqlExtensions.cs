/*
 * Reflection and query helpers: reading non-public instance fields by name, rendering an EF Core
 * query as SQL text, and classifying CLR types as numeric.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Briraria.Platform.Storage;

/// <summary>
/// SQL Extensions.
/// </summary>
public static class SqlExtensions
{
    /// <summary>
    /// Finds only instance non-public fields visible on the runtime type, so private fields
    /// declared on a base class are not found. An unknown field name or a null obj yields null.
    /// </summary>
    internal static object? Private(this object obj, string privateField)
        => obj?.GetType().GetField(privateField, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(obj);

    internal static T Private<T>(this object obj, string privateField) =>
        (T)obj?.GetType().GetField(privateField, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(obj)!;

    public static string ToQueryString<TEntity>(this IQueryable<TEntity> query) =>
        EntityFrameworkQueryableExtensions.ToQueryString(query);

    private static bool IsNullable(this Type type) =>
        type is { IsGenericType: true } && type.GetGenericTypeDefinition() == typeof(Nullable<>);

    /// <summary>
    /// Nullable wrappers are unwrapped first, so int? counts as numeric. Enums return false even
    /// though their type code is that of their underlying integer, and char, bool and string also
    /// return false.
    /// </summary>
    internal static bool IsNumeric(this Type type)
    {
        if (type.IsNullable())
            type = Nullable.GetUnderlyingType(type)!;
        if (type is null || type.IsEnum)
            return false;
        return Type.GetTypeCode(type) switch
        {
            TypeCode.Byte => true,
            TypeCode.Decimal => true,
            TypeCode.Double => true,
            TypeCode.Int16 => true,
            TypeCode.Int32 => true,
            TypeCode.Int64 => true,
            TypeCode.SByte => true,
            TypeCode.Single => true,
            TypeCode.UInt16 => true,
            TypeCode.UInt32 => true,
            TypeCode.UInt64 => true,
            _ => false
        };
    }

    /// <summary>
    /// Alias of ToQueryString that returns the SQL text EF Core generates for the query.
    /// </summary>
    public static string ToSql<TEntity>(this IQueryable<TEntity> query) => ToQueryString(query);
}
