using System;
using System.Reflection;
using Briraria.Platform.Common.Extensions;
using Briraria.Platform.Storage.Properties;

namespace Briraria.Platform.Storage.Extensions
{
   public static class TypeExtensions
   {
      private static void ThrowPropertyNotFound(string name, Type declaringType)
      {
         throw new ArgumentException(Resources.PropertyNotFound.F(name, declaringType.FullName));
      }

      /// <summary>
      /// Returns <L>true</L> if the <see cref="Type"/> can accept null
      /// values.  This includes reference types and Nullable value types.
      /// </summary>
      /// <param name="type">The <see cref="Type"/> to test</param>
      public static bool AllowsNull(this Type type)
      {
         return !type.IsValueType || type.IsNullable();
      }

      /// <summary>
      /// Returns whether the specified type is Nullable{T} or not.
      /// </summary>
      /// <param name="type">The type to check.</param>
      /// <returns><b>true</b> if the type is Nullable{T}; otherwise, <b>false</b>.</returns>
      public static bool IsNullable(this Type type)
      {
         // A null type gives false here rather than throwing.
         return type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
      }

      /// <summary>
      ///  If the passed in <see cref="Type"/> is a value type, make it Nullable
      /// </summary>
      public static Type EnsureNullable(this Type type)
      {
         // The AllowsNull check keeps Nullable<T> unchanged, because wrapping it again would make
         // MakeGenericType throw. For example, int becomes int?, while int? and string come back
         // as they are.
         if ( type.IsValueType && !type.AllowsNull() )
         {
            type = typeof(Nullable<>).MakeGenericType(type);
         }
         return type;
      }

      /// <summary>
      /// Find and throw if not exists public property, including inherited from interfaces,
      /// but not including non-public members.
      /// </summary>
      public static PropertyInfo GetRequiredProperty(this Type type, string name)
      {
         var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);
         if ( property == null && type.IsInterface )
         {
            foreach ( var interfaceType in type.GetInterfaces() )
            {
               // Reflection does not search an interface's inherited interfaces, so each base
               // interface is checked in turn and the first match is returned.
               property = interfaceType.GetProperty(name);
               if ( property != null )
               {
                  break;
               }
            }
         }
         // Because this throws, the method never returns null.
         if ( property == null )
         {
            ThrowPropertyNotFound(name, type);
         }
         return property;
      }
   }
}
