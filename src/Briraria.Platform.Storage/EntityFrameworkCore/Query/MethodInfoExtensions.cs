/*
 * Reflection helpers that let query visitors recognise collection Contains calls and the
 * Enumerable methods they match against.
 */
using System.Reflection;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Query
{
	internal static class MethodInfoExtensions
  {
    public static bool IsContainsMethod(this MethodInfo method)
    {
      const string containsMethodName = "Contains";
      // True for List<int>.Contains, whose type implements ICollection<int>. False for
      // string.Contains and Enumerable.Contains, whose declaring types implement neither IList nor
      // ICollection<>.
      if (method.Name == containsMethodName)
      {
        return method.DeclaringType!.GetInterfaces().Append(method.DeclaringType).Any(t => t == typeof(System.Collections.IList) ||
                    t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ICollection<>));
      }
      return false;
    }
  }

	/// <summary>The Enumerable methods that the query visitors look for (EF Core's own list is internal).</summary>
	internal static class EnumerableMethods
  {
    /// <summary>
    /// Both are open generic definitions chosen by parameter count, skipping the three-parameter
    /// Contains and one-parameter Any overloads.
    /// </summary>
    public static MethodInfo Contains { get; } = typeof(Enumerable).GetMethods()
      .Single(m => m.Name == nameof(Enumerable.Contains) && m.GetParameters().Length == 2);

    public static MethodInfo AnyWithPredicate { get; } = typeof(Enumerable).GetMethods()
      .Single(m => m.Name == nameof(Enumerable.Any) && m.GetParameters().Length == 2);
  }
}
