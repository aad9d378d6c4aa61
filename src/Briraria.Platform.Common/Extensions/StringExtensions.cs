using System.Linq.Expressions;
using System.Reflection;

namespace Briraria.Platform.Common.Extensions;

public static class StringExtensions
{
    /// <summary>string.Format with the string as format.</summary>
    public static string F(this string format, params object[] args) => string.Format(format, args);

    public static bool HasValue(this string? value) => !string.IsNullOrEmpty(value);

    public static string ToFirstLetterLowerCase(this string value) =>
        string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value[1..];

    /// <summary>Splits a string into parts of at most <paramref name="chunkSize"/> characters.</summary>
    public static IEnumerable<string> Split(this string value, int chunkSize)
    {
        for (var i = 0; i < value.Length; i += chunkSize)
            yield return value.Substring(i, Math.Min(chunkSize, value.Length - i));
    }

    /// <summary>Name of the member that the expression's body reads.</summary>
    public static string GetPropertyName<T, TProp>(this T _, Expression<Func<T, TProp>> expression)
    {
        var body = expression.Body;
        while (body is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } unary)
            body = unary.Operand;
        return ((MemberExpression)body).Member.Name;
    }

    /// <summary>True for a loaded, non-dynamic assembly with a file location, usable as a compiler reference.</summary>
    public static bool IsReferenceAssembly(this Assembly assembly) =>
        !assembly.IsDynamic && !string.IsNullOrEmpty(assembly.Location) && File.Exists(assembly.Location);
}
