/*
 * Builds lowercase database type names from CLR types. GetTvpName joins a generic type's arguments
 * with underscores and uses short aliases for common types. GetTvpArrayTypeName adds "_at" to that
 * name and caches it per type, and GetParameterName makes random parameter names.
 */
using System.Collections.Concurrent;
using System.Text;

namespace Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;

public static class TvpOperationsTypeExtensions
{
    /// <summary>
    /// Holds only the array type names. GetTvpName itself is recomputed on every call.
    /// </summary>
    private static readonly ConcurrentDictionary<Type,string> TypeToNameDictionary = new();
    
    public static string GetTvpName(this Type type)
    {
        var builder = new StringBuilder();
        if (type.IsGenericType)
        {
            var generics = type.GetGenericArguments();
            for (var i = 0; i < generics.Length; i++)
            {
                // A Nullable argument is reduced to its underlying type, so KeyRecord<int, Guid?>
                // and KeyRecord<int, Guid> both give "int_guid".
                var argumentType = Nullable.GetUnderlyingType(generics[i]) ?? generics[i];
                if (BuiltInTypeNames.TryGetValue(argumentType, out var name))
                {
                    builder.Append(name);
                }
                else
                {
                    builder.Append(argumentType.Name);
                }
                
                if (i < generics.Length - 1)
                {
                    builder.Append("_");
                }
            }
        }
        else
        {
            // A non-generic type uses its alias or its plain Name, e.g. DateTime gives "dt" and
            // byte[] gives "binary".
            if (BuiltInTypeNames.TryGetValue(type, out var name))
            {
                builder.Append(name);
            }
            else
            {
                builder.Append(type.Name);
            }
        }
        

        return builder.ToString().ToLowerInvariant();
    }
    
    private static readonly Dictionary<Type, string> BuiltInTypeNames = new()
    {
        { typeof(bool), "bool" },
        { typeof(byte), "byte" },
        { typeof(char), "char" },
        { typeof(decimal), "dec" },
        { typeof(double), "double" },
        { typeof(float), "float" },
        { typeof(int), "int" },
        { typeof(long), "long" },
        { typeof(object), "obj" },
        { typeof(sbyte), "sbyte" },
        { typeof(short), "short" },
        { typeof(string), "string" },
        { typeof(uint), "uint" },
        { typeof(ulong), "ulong" },
        { typeof(ushort), "ushort" },
        { typeof(Guid), "guid" },
        { typeof(byte[]), "binary" },
        { typeof(DateTime), "dt" }
    };
    
    public static string GetParameterName(this Type type)
    {
        // The type is not used. Each call returns "p" plus the first 16 hex digits of a new Guid,
        // so every call yields a different name.
        return $"p{Guid.NewGuid().ToString("N").ToLowerInvariant()[..16]}";
    }

    public static string GetTvpArrayTypeName(this Type type)
    {
        // Under contention GetOrAdd may run CreateName more than once, but each run returns the
        // same string for a type, e.g. "int_guid_at".
        return TypeToNameDictionary.GetOrAdd(type,CreateName);
    }

    private static string CreateName(Type type)
    {
        return $"{type.GetTvpName()}_at";
    }
    
    
}
