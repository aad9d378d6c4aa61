using System;

namespace Briraria.Platform.Storage.Comparision
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Unwraps a nullable type to its underlying type.
        /// </summary>
        /// <param name="type">The nullable type to unwrap.</param>
        /// <returns>The underlying type of the nullable type.</returns>
        /// <remarks>
        /// If the provided type is not a nullable type, it returns the same type.
        /// </remarks>
        public static Type UnwrapNullableType(this Type type)
        {
            return Nullable.GetUnderlyingType(type) ?? type;
        }
    }
}
