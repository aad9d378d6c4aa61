/*
 * Finds the entity types that a data context exposes as IQueryable<T> members, using reflection
 * over the type's interfaces. The list keeps the order of discovery and is not deduplicated, so an
 * entity exposed by two members appears twice.
 */
using System.Reflection;

namespace Briraria.Platform.Storage.Middleware;

public static class TypeExtension
{
    private const string QueryableType = "IQueryable`1";

    public static IReadOnlyCollection<Type> GetEntityTypes(this Type dataContextType)
    {
        var result = new List<Type>();

        if (dataContextType.IsInterface)
        {
            // For an interface, its own properties and those of every interface it inherits are
            // scanned.
            foreach (var prop in dataContextType.GetInterfaces().Prepend(dataContextType).SelectMany(t => t.GetProperties()))
            {
                // Matching is by the simple type name IQueryable`1, so any generic type with that
                // name counts; the entity is its single type argument.
                if (prop.PropertyType.Name == QueryableType)
                {
                    var entityType = prop.PropertyType.GenericTypeArguments.First();
                    result.Add(entityType);
                }
            }
        }

        // класс не может переопределить метод, реализованный через IQueryable, он будет делегирован, нам нет смысла его здесь включать
        else
        {
            foreach (var type in dataContextType.GetInterfaces())
            {
                // The interface map pairs each interface method with its implementation, and
                // property getters are methods too, so a getter returning IQueryable<Order> yields
                // Order.
                var map = dataContextType.GetInterfaceMap(type);

                for (var i = 0; i < map.InterfaceMethods.Length; i++)
                {
                    var targetMethod = map.TargetMethods[i];
                    if (targetMethod.ReturnType.Name == QueryableType)
                    {
                        var entityType = targetMethod.ReturnType.GenericTypeArguments.First();
                        result.Add(entityType);
                    }
                }
            }
        }

        return result;
    }
}
