/*
 * Builds pieces of LINQ expression trees for dynamic query filters: member chains along property
 * paths, left-folded AND/OR chains, string and EF Core `Like` calls, `Enumerable.Contains` over
 * arrays, and typed constants and arrays. Many values are not embedded as a `ConstantExpression`.
 * Instead they are wrapped in a private `ValueOwner` instance and read through a member access on
 * it, the same shape a captured variable takes in a compiled lambda. The string operations first
 * pass their argument to `ThrowExceptionIfNullOrEmpty`, which can see through that holder. The two
 * `Func`-returning methods look up a public static method named by an attribute right away, but
 * call it only later, once a service provider supplies the `DbContext`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Briraria.Platform.Common;
using Briraria.Platform.Storage.Attributes;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.Properties;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage.Extensions
{
   public static class ExpressionExtensions
   {
      /// <summary>
      /// When the expression's static type differs from the property's declaring type (for example,
      /// a parameter typed as an interface or a base type), a `Convert` is inserted first. That way
      /// `Expression.Property` always receives an instance of exactly the declaring type.
      /// </summary>
      public static MemberExpression Property(this Expression expression, PropertyInfo property)
      {
         if ( expression.Type != property.DeclaringType )
         {
            expression = Expression.Convert(expression, property.DeclaringType);
         }
         return Expression.Property(expression, property);
      }

      /// <summary>
      /// Walks the path from left to right, reading each property from the previous result. For
      /// example, the path [Order, Customer] on `x` yields `x.Order.Customer`. An empty path
      /// returns the parameter itself.
      /// </summary>
      public static Expression GetMember(this ParameterExpression parameterExpression, IEnumerable<PropertyInfo> path)
      {
         Expression parent = parameterExpression;
         foreach ( var property in path )
         {
            parent = parent.Property(property);
         }
         return parent;
      }

      /// <summary>
      /// Folds from the left, so [a, b, c] becomes `(a &amp;&amp; b) &amp;&amp; c`. A single
      /// element is returned unchanged, and a null or empty sequence yields null. The
      /// parameter-based `Where` in `LinqExtensions` treats a null predicate as "no filter".
      /// </summary>
      public static Expression And(this IEnumerable<Expression> expressions)
      {
         if ( expressions == null )
         {
            return null;
         }

         Expression result = null;
         foreach ( var expression in expressions )
         {
            if ( result == null )
            {
               result = expression;
            }
            else
            {
               result = Expression.AndAlso(result, expression);
            }
         }
         return result;
      }

      /// <summary>
      /// Same fold as `And`, but with short-circuit `OrElse`: [a, b, c] becomes `(a || b) || c`.
      /// Null or empty input yields null.
      /// </summary>
      public static Expression Or(this IEnumerable<Expression> expressions)
      {
         if ( expressions == null )
         {
            return null;
         }

         Expression result = null;
         foreach ( var expression in expressions )
         {
            if ( result == null )
            {
               result = expression;
            }
            else
            {
               result = Expression.OrElse(result, expression);
            }
         }
         return result;
      }

      /// <summary>
      /// Binds explicitly to the `string.Contains(string)` overload, because other overloads exist.
      /// A null or empty constant or holder value throws `InvalidOperationException` before any
      /// call node is built.
      /// </summary>
      public static Expression StringContains(this Expression member, Expression value)
      {
         var operationName = nameof(string.Contains);
         value.ThrowExceptionIfNullOrEmpty(operationName);

         return Expression.Call(member, typeof(string).GetMethod(operationName, new Type[] { typeof(string) }), value);
      }

      public static Expression StringStartsWith(this Expression member, Expression value)
      {
         var operationName = nameof(string.StartsWith);
         value.ThrowExceptionIfNullOrEmpty(operationName);

         return Expression.Call(member, typeof(string).GetMethod(operationName, new Type[] { typeof(string) }), value);
      }

      public static Expression StringEndsWith(this Expression member, Expression value)
      {
         var operationName = nameof(string.EndsWith);
         value.ThrowExceptionIfNullOrEmpty(operationName);

         return Expression.Call(member, typeof(string).GetMethod(operationName, new Type[] { typeof(string) }), value);
      }

      /// <summary>
      /// Builds `EF.Functions.Like(member, value, "\\")` using the four-argument overload, so a
      /// backslash in the pattern escapes `%` and `_`. The pattern is passed through as given, so
      /// any wildcards must already be in `value`.
      /// </summary>
      public static Expression StringLike(this Expression member, Expression value)
      {
         var operationName = "Like";
         value.ThrowExceptionIfNullOrEmpty(operationName);

         var efFunctions = Expression.Property(null, typeof(EF), "Functions");
         var methodInfo = typeof(DbFunctionsExtensions).GetMethod(operationName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
             new Type[] { typeof(DbFunctions), typeof(string), typeof(string), typeof(string) }, null);
         var escape = Expression.Constant("\\");

         return Expression.Call(methodInfo, efFunctions, member, value, escape);
      }

      /// <summary>
      /// Produces `Enumerable.Contains&lt;T&gt;(array, member)`. For a nullable member, `T` is the
      /// underlying type and the member is read through `.Value`. For example, an `int?` member and
      /// an `int[]` array give `Contains&lt;int&gt;(array, member.Value)`. The array expression's
      /// element type must equal that `T`.
      /// </summary>
      public static Expression ArrayContains(this Expression member, Expression arrayValue)
      {
         var memberNullableUnderlyingType = Nullable.GetUnderlyingType(member.Type);
         var memberType = memberNullableUnderlyingType ?? member.Type;
         if ( memberNullableUnderlyingType != null )
         {
            member = Expression.Property(member, "Value");
         }
         return Expression.Call(typeof(Enumerable), "Contains", new Type[] { memberType }, new[] { arrayValue, member });
      }

      /// <summary>
      /// A `DateTime` goes through the `ValueOwner` holder, whose member is typed `object`, so it
      /// is always converted to `member.Type`. Other values become constants and are converted only
      /// when their runtime type differs. For example, an `int` 5 against a `long?` member becomes
      /// `Convert(Constant(5), long?)`.
      /// </summary>
      public static Expression ConvertedConstant(this Expression member, object value)
      {
         Expression result;
         var needsConvert = false;
         if ( value is DateTime )
         {
            result = ValueOwner.GetValueExpression(value);
            needsConvert = true;
         }
         else
         {
            result = Expression.Constant(value);
         }

         if ( (value != null && value.GetType() != member.Type) | needsConvert )
         {
            return Expression.Convert(result, member.Type);
         }
         else
         {
            return result;
         }
      }

      /// <summary>
      /// Reverses the rule in `ConvertedConstant`: enum values are embedded as constants, and every
      /// other value, including null, is read from a `ValueOwner` holder. Because that holder
      /// member is typed `object`, non-enum results are always converted to `member.Type`. An enum
      /// is converted only when its type differs from the member's type.
      /// </summary>
      public static Expression ConvertedConstantAsParameter(this Expression member, object value)
      {
         Expression result;
         var needsConvert = false;
         if ( value?.GetType().IsEnum == true )
         {
            result = Expression.Constant(value);
         }
         else
         {
            result = ValueOwner.GetValueExpression(value);
            needsConvert = true;
         }

         if ( (value != null && value.GetType() != member.Type) | needsConvert || value == null )
         {
            return Expression.Convert(result, member.Type);
         }
         else
         {
            return result;
         }
      }

      /// <summary>
      /// Null items are skipped, so the array can be shorter than the input. For example, ["a",
      /// null, "b"] becomes `new string[] { "a", "b" }`.
      /// </summary>
      public static NewArrayExpression NewArrayExpression<TItem>(this IEnumerable<TItem> items)
      {
         var expressions = new List<Expression>();
         foreach ( var item in items )
         {
            if ( item is not null )
            {
               expressions.Add(Expression.Constant(item));
            }
         }
         return Expression.NewArrayInit(typeof(TItem), expressions);
      }

      /// <summary>
      /// Nulls are kept and converted to `arrayItemType`. Whether the non-null items are also
      /// converted is decided from the first non-null item alone, unless
      /// `allElementsHaveTheSameType` is false. For example, boxed ints [1, 2] with `long?` convert
      /// every element, because `int` differs from `long?`.
      /// </summary>
      public static NewArrayExpression NewArrayExpression(this IEnumerable<object> items, Type arrayItemType, bool allElementsHaveTheSameType = true)
      {
         var expressions = new List<Expression>();

         var nonNullableItem = items.Where(x => x != null).FirstOrDefault();
         var doesItemNeedToConvert = allElementsHaveTheSameType is false || nonNullableItem is not null && nonNullableItem.GetType() != arrayItemType;

         foreach ( var item in items )
         {
            Expression expression = Expression.Constant(item);
            if ( doesItemNeedToConvert || item is null )
            {
               expression = Expression.Convert(expression, arrayItemType);
            }
            expressions.Add(expression);
         }
         return Expression.NewArrayInit(arrayItemType, expressions);
      }

      /// <summary>
      /// Coerces the items with `Convert.ChangeType` to the non-nullable element type, keeping
      /// nulls, and then copies them into a real typed array held by a `ValueOwner`. For example,
      /// [1, null] with `long?` gives a `long?[]` of {1, null}, exposed as `Convert(holder.Value,
      /// long?[])`.
      /// </summary>
      public static Expression ArrayExpression(this object[] array, Type arrayItemType, bool allElementsHaveTheSameType = true)
      {
         var nonNullableItem = array.Where(x => x != null).FirstOrDefault();
         var itemType = Nullable.GetUnderlyingType(arrayItemType) ?? arrayItemType;
         if ( allElementsHaveTheSameType is false || nonNullableItem is not null && nonNullableItem.GetType() != itemType )
         {
            array = [.. array.Select(i => i is null ? null : Convert.ChangeType(i, itemType))];
         }
         var actualArray = Array.CreateInstance(arrayItemType, array.Length);
         Array.Copy(array, actualArray, array.Length);
         return Expression.Convert(ValueOwner.GetValueExpression(actualArray), arrayItemType.MakeArrayType());
      }

      /// <summary>
      /// Returns null if the method name, the declaring type or the context type is missing.
      /// Otherwise the method is looked up now, and the returned delegate resolves the `DbContext`
      /// on each call and passes it as the only argument. The method's result must be a
      /// `LambdaExpression`.
      /// </summary>
      public static Func<IServiceProvider, LambdaExpression> GetLambdaExpressionForLinkedQueryable(this IMethodInfoAndDbContextAttribute attribute)
      {
         if ( attribute.MethodName == null || attribute.DeclaringType == null || attribute.DbContextType == null )
         {
            return null;
         }

         var methodInfo = attribute.DeclaringType.GetMethod(attribute.MethodName, BindingFlags.Static | BindingFlags.Public);
         if ( methodInfo == null )
         {
            throw new NullReferenceException(nameof(attribute.MethodName));
         }

         return serviceProvider =>
         {
            var providerContext = (IDbContext)serviceProvider.GetRequiredService(attribute.DbContextType);
            return (LambdaExpression)methodInfo.Invoke(null, new object[] { providerContext });
         };
      }

      /// <summary>
      /// Unlike the queryable variant, a missing context type or declaring type throws here instead
      /// of returning null. The resolved method is called with the context and the key records, in
      /// that order.
      /// </summary>
      public static Func<IServiceProvider, IEnumerable<IKeyRecord>, LambdaExpression> GetLambdaExpressionForLinkedTvp(this IMethodInfoAndDbContextAttribute attribute)
      {
         if ( attribute.DbContextType == null )
         {
            throw new ArgumentNullException(nameof(attribute.DbContextType));
         }

         if ( attribute.DeclaringType == null )
         {
            throw new NullReferenceException(nameof(attribute.DeclaringType));
         }

         var methodInfo = attribute.DeclaringType.GetMethod(attribute.MethodName, BindingFlags.Static | BindingFlags.Public);
         if ( methodInfo == null )
         {
            throw new NullReferenceException(nameof(attribute.MethodName));
         }

         return (serviceProvider, keyRecords) =>
         {
            var providerContext = (IDbContext)serviceProvider.GetRequiredService(attribute.DbContextType);
            return (LambdaExpression)methodInfo.Invoke(null, new object[] { providerContext, keyRecords });
         };
      }

      /// <summary>
      /// Two shapes are checked: a `ConstantExpression`, and a member access on a `ValueOwner`
      /// constant, optionally wrapped in a unary node such as a `Convert`. Either one fails when
      /// its value is null or its `ToString()` is empty. Any other expression, such as an entity
      /// member, passes without a check.
      /// </summary>
      private static void ThrowExceptionIfNullOrEmpty(this Expression value, string operationName)
      {
         var isEmptyString = false;
         var valueAsMemberExpression = (value as UnaryExpression)?.Operand as MemberExpression ?? value as MemberExpression ?? value as Expression;
         if ( valueAsMemberExpression is MemberExpression memberExpression
            && memberExpression.Expression is ConstantExpression parentExpression
            && parentExpression.Value is ValueOwner valueOwner )
         {
            isEmptyString = valueOwner.Value == null || valueOwner.Value.ToString() == "";
         }

         if ( value is ConstantExpression constantExpression && (constantExpression.Value == null || constantExpression.Value.ToString() == "") || isEmptyString )
         {
            throw new InvalidOperationException(string.Format(Resources.NullFilterArgumentExpressionMessage, nameof(value), operationName));
         }
      }

      /// <summary>
      /// A fresh holder is created for each value. `GetValueExpression` returns an `object`-typed
      /// member access, so callers must `Convert` it to the type they need.
      /// </summary>
      private class ValueOwner
      {
         public object Value { get; set; }

         public static Expression GetValueExpression(object value)
         {
            var ownerExpression = Expression.Constant(new ValueOwner { Value = value });
            var memberInfo = typeof(ValueOwner).GetMember(nameof(ValueOwner.Value))[0];
            return Expression.MakeMemberAccess(ownerExpression, memberInfo);
         }
      }
   }
}
