/*
 * Detects compiler-generated nested private types, such as closure classes, by requiring both the
 * NestedPrivate flag and the CompilerGenerated attribute.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Briraria.Platform.Storage
{
    public static class TypeExtension
    {
        public static bool IsCompilerGenerated(this Type type)
            => type.Attributes.HasFlag(TypeAttributes.NestedPrivate) &&
                type.GetCustomAttributes<CompilerGeneratedAttribute>().Any();
    }
}
