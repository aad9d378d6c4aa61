using System.Reflection;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Query
{
	internal static class MethodInfoExtensions
  {
    public static bool IsContainsMethod(this MethodInfo method)
    {
      const string containsMethodName = "Contains";
      if (method.Name == containsMethodName)
      {
        return method.DeclaringType!.GetInterfaces().Append(method.DeclaringType).Any(t => t == typeof(System.Collections.IList) ||
                    t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ICollection<>));
      }
      return false;
    }
  }
}
