/*
 * Rewrites LINQ membership tests over an in-memory collection of simple values before Entity
 * Framework Core translates the query. VisitMethodCall recognizes Enumerable.Contains, the
 * one-argument instance Contains and Enumerable.Any with a predicate. VisitContainsOrAny then
 * resolves the compared member against the EF model and calls CreateExpression through reflection,
 * closed over the collection's element type. CreateExpression evaluates the collection at once and
 * drops nulls and duplicates. It returns constant false, an OrElse chain of equality tests, or a
 * new Contains or Any call over a constant list.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.ExceptionServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Query
{
    public class ContainsMethodVisitor : ExpressionVisitor
    {
        private readonly IClassTypeProvider _classTypeProvider;
        /// <summary>
        /// Nullable because the constructor accepts a null ICurrentDbContext, yet
        /// GetSelectorExpression and MustCreateOrElse dereference it, so any call that reaches a
        /// rewrite needs a context.
        /// </summary>
        private readonly DbContext? _context;

        public ContainsMethodVisitor(ICurrentDbContext context,
            IClassTypeProvider classTypeProvider)
        {
            _classTypeProvider = classTypeProvider;
            _context = context?.Context;
        }

        protected override Expression? VisitMethodCall(MethodCallExpression node)
        {
            // The value type is checked before the member shape. A null from VisitContainsOrAny
            // means the member is not a mapped entity property, and the node is then visited
            // unchanged. A rewritten result is returned as is, so this visitor does not descend
            // into it.
            if (node.Method.IsGenericMethod &&
                node.Method.GetGenericMethodDefinition().Equals(EnumerableMethods.Contains)
                && ValidateValues(node.Arguments[0])
                && ValidatePredicate(node.Arguments[1]))
            {
                return VisitContainsOrAny(node.Arguments[0], node.Arguments[1], ContainsFactory) ?? base.VisitMethodCall(node);
            }

            if (node.Arguments.Count == 1 &&
                node.Method.IsContainsMethod()
                && ValidateValues(node.Object!)
                && ValidatePredicate(node.Arguments[0]))
            {
                return VisitContainsOrAny(node.Object!, node.Arguments[0], ContainsFactory) ?? base.VisitMethodCall(node);
            }

            if (node.Method.IsGenericMethod &&
                node.Method.GetGenericMethodDefinition().Equals(EnumerableMethods.AnyWithPredicate)
                && ValidateValues(node.Arguments[0])
                && ValidatePredicate(node.Arguments[1]))
            {
                return VisitContainsOrAny(node.Arguments[0], node.Arguments[1], AnyFactory) ?? base.VisitMethodCall(node);
            }

            return base.VisitMethodCall(node);
        }

        private Expression? VisitContainsOrAny(Expression valuesExpression, Expression predicateOrMemberExpression,
            Func<Expression, ConstantExpression, Type, Expression> factory)
        {
            // Strips one Convert, then a lambda down to its comparison or Equals argument, then a
            // comparison down to its member side; ValidatePredicate ran the same chain, so the
            // cast holds.
            var propertyExpression = ((MemberExpression)RemoveObjectBinary(RemoveObjectLambda(RemoveObjectConvert(predicateOrMemberExpression))))!;
            var propertyType = Nullable.GetUnderlyingType(propertyExpression.Type) ?? propertyExpression.Type;
            var mustCreateOrElse = MustCreateOrElse(propertyType);
            var elementType = valuesExpression.Type.GetElementType() ?? valuesExpression.Type.GenericTypeArguments[0];

            var selectorExpression = GetSelectorExpression(propertyExpression);
            if (selectorExpression is null)
            {
                return null;
            }

            // Only the ToUpper selector is a lambda, and only then is the predicate or member
            // rewritten by MemberVisitor before it reaches CreateExpression.
            if (selectorExpression is LambdaExpression)
                predicateOrMemberExpression = new MemberVisitor(_context!, _classTypeProvider).Visit(predicateOrMemberExpression);

            try
            {
                // CreateExpression is generic in an element type known only at run time, so it is
                // found by name, generic arity one and parameter list, then closed over
                // elementType.
                return (Expression)typeof(ContainsMethodVisitor)
                    .GetMethod(nameof(CreateExpression), 1, new[]
                    {
                        typeof(Expression), typeof(MemberExpression), typeof(Expression), typeof(Expression),
                        typeof(bool), typeof(Func<Expression, ConstantExpression, Type, Expression>)
                    })!
                    .MakeGenericMethod(elementType)
                    .Invoke(this, new object?[]
                    {
                        predicateOrMemberExpression, propertyExpression, valuesExpression, selectorExpression,
                        mustCreateOrElse, factory
                    })!;
            }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException is { })
            {
                // Rethrows the real error from CreateExpression, such as the 2100-value
                // ArgumentOutOfRangeException, with its original stack trace instead of the
                // reflection wrapper; the throw below is never reached.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public static Expression CreateExpression<T>(Expression predicateOrMemberExpression,
            MemberExpression propertyExpression, Expression valuesExpression, Expression? selectorExpression,
            bool mustCreateOrElse, Func<Expression, ConstantExpression, Type, Expression> factory)
        {
            var list = NormalizeValues<T>(valuesExpression, selectorExpression);

            // An empty list, including one that held only nulls, makes the whole test constant
            // false, so no empty list or OrElse chain is built.
            if (!list.Any())
            {
                return Expression.Constant(false);
            }

            if (mustCreateOrElse)
            {
                // 2100 is SQL Server's limit on parameters per command, and each value in the
                // OrElse chain is read from its own closure, so a longer list is refused.
                if (list.Count > 2100)
                {
                    throw new ArgumentOutOfRangeException(null, "The maximum number of parameters 2100 has been exceeded. It is highly recommended to use TVP instead of Contains()");
                }
                return CreateOrElse(propertyExpression, list);
            }

            var constantExpression = Expression.Constant(list);
            return factory(predicateOrMemberExpression, constantExpression, typeof(T));
        }

        private static Expression ContainsFactory(Expression memberExpression,
            ConstantExpression constantExpression, Type elementType)
        {
            // Found on the constant's runtime type, which is List<T> from NormalizeValues, so
            // List<T>.Contains is called with the member as the searched item.
            var method = constantExpression.Type.GetMethod("Contains")!;
            return Expression.Call(constantExpression, method, memberExpression);
        }

        private static Expression AnyFactory(Expression predicateExpression,
            ConstantExpression constantExpression, Type elementType) =>
            Expression.Call(EnumerableMethods.AnyWithPredicate.MakeGenericMethod(elementType), constantExpression,
                predicateExpression);

        /// <summary>
        /// Builds a left-nested chain, e.g. values [d1, d2, d3] give ((p == d1) || (p == d2)) || (p
        /// == d3). Each value is the body of a closure lambda, so it reads a captured variable
        /// rather than a literal. A Convert is added when T differs from the property type, such as
        /// DateTime values against a DateTime? property. Callers pass only non-empty lists, so
        /// result is set by the end.
        /// </summary>
        private static Expression CreateOrElse<T>(Expression propertyExpression, IReadOnlyList<T> list)
        {
            Expression? result = null;
            foreach (var value in list)
            {
                Expression equalExpression;
                Expression<Func<T>> expression = () => value;
                if (typeof(T) != propertyExpression.Type)
                {
                    UnaryExpression convertExpression = Expression.Convert(expression.Body, propertyExpression.Type);
                    equalExpression = Expression.Equal(propertyExpression, convertExpression);
                }
                else
                {
                    equalExpression = Expression.Equal(propertyExpression, expression.Body);
                }

                if (result == null)
                {
                    result = equalExpression;
                }
                else
                {
                    result = Expression.OrElse(result, equalExpression);
                }
            }

            return result!;
        }

        /// <summary>
        /// Returns null when the member cannot be tied to a mapped property, so the caller leaves
        /// the call untouched. Returns a ToUpper lambda when the member and the mapped property are
        /// both strings and the property is not case sensitive or has an upper property reference.
        /// Otherwise returns the member itself, which NormalizeValues ignores because it is not a
        /// Func&lt;T, T&gt; lambda.
        /// </summary>
        protected virtual Expression? GetSelectorExpression(MemberExpression propertyExpression)
        {
            var originalPropertyExpression = propertyExpression;
            if (propertyExpression.Expression is null) return null;
            // When the member is read off a Nullable value, e.g. x.Date.Value, the chain is walked
            // toward the root and the member nearest it, x.Date, is used for the model lookup.
            if (Nullable.GetUnderlyingType(propertyExpression.Expression.Type) != null)
            {
                var stack = new Stack<MemberExpression>();
                Expression current = propertyExpression;
                while (current is MemberExpression memberExpression)
                {
                    stack.Push(memberExpression);
                    current = memberExpression.Expression;
                }

                originalPropertyExpression = stack.Pop();
            }

            Type type = _classTypeProvider.GetClassType(originalPropertyExpression.Expression.Type);

            IEntityType entityType = _context!.Model.FindEntityTypeEx(type)!;
            if (entityType == null)
            {
                return null;
            }

            var property = entityType.FindProperty(originalPropertyExpression.Member.Name);
            if (property != null)
            {
                if ((propertyExpression.Type == typeof(string)) &&
                    (property.ClrType == typeof(string)) &&
                    (!property.IsCaseSensitive() || property.GetUpperPropertyRef() != null))
                {
                    return (Expression<Func<string, string>>)(s => s.ToUpper());
                }

                return propertyExpression;
            }

            return null;
        }

        /// <summary>
        /// Virtual so a subclass can choose other types; here only DateTime, or DateTime? after
        /// unwrapping, on SQL Server forces the OrElse chain.
        /// </summary>
        protected virtual bool MustCreateOrElse(Type propertyType)
        {
            if ((propertyType == typeof(DateTime)) && _context!.Database.IsSqlServer())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts a collection assignable to IEnumerable of one of these element types, each also
        /// in nullable form except string. Any other element type, such as float, char or an enum,
        /// leaves the call to base visiting.
        /// </summary>
        private bool ValidateValues(Expression values)
        {
            if (typeof(IEnumerable<long>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            if (typeof(IEnumerable<long?>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            if (typeof(IEnumerable<string>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            if (typeof(IEnumerable<bool>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            if (typeof(IEnumerable<bool?>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            if (typeof(IEnumerable<byte>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            if (typeof(IEnumerable<byte?>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            if (typeof(IEnumerable<short>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            if (typeof(IEnumerable<short?>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            if (typeof(IEnumerable<int>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            if (typeof(IEnumerable<int?>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            if (typeof(IEnumerable<DateTime?>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            if (typeof(IEnumerable<DateTime>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            if (typeof(IEnumerable<decimal>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            if (typeof(IEnumerable<decimal?>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            if (typeof(IEnumerable<double>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            if (typeof(IEnumerable<double?>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            if (typeof(IEnumerable<Guid>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            if (typeof(IEnumerable<Guid?>).IsAssignableFrom(values.Type))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A lambda with a comparison body yields that body. A lambda whose body calls a method
        /// named Equals yields the call's first argument when that argument is a member. Anything
        /// else comes back unchanged.
        /// </summary>
        private Expression RemoveObjectLambda(Expression expression)
        {
            if (expression is LambdaExpression lambdaExpression && lambdaExpression.Body is BinaryExpression binaryExpression)
            {
                return binaryExpression;
            }

            if (expression is LambdaExpression lambdaExpression2 && lambdaExpression2.Body is MethodCallExpression methodCallExpression)
            {
                System.Reflection.MethodInfo? methodInfo = methodCallExpression.Method;
                if (methodInfo is not null && methodInfo.Name == "Equals" && methodCallExpression.Arguments[0] is MemberExpression memberExpression)
                {
                    return memberExpression;
                }
            }

            return expression;
        }

        private Expression RemoveObjectConvert(Expression expression)
        {
            if (expression is UnaryExpression unaryExpression && unaryExpression.NodeType == ExpressionType.Convert)
            {
                return unaryExpression.Operand;
            }

            return expression;
        }

        /// <summary>
        /// Prefers the left side; for v =&gt; v == x.Code the left is the parameter v, so the right
        /// side x.Code is returned.
        /// </summary>
        private Expression RemoveObjectBinary(Expression expression)
        {
            if (expression is BinaryExpression binaryExpression1 && binaryExpression1.Left is MemberExpression)
            {
                return binaryExpression1.Left;
            }

            if (expression is BinaryExpression binaryExpression2 && binaryExpression2.Right is MemberExpression)
            {
                return binaryExpression2.Right;
            }

            return expression;
        }

        /// <summary>
        /// Compiles the values expression into a parameterless delegate and runs it during the
        /// rewrite, so it must not depend on the query's own parameter. Nulls are dropped, and the
        /// ToUpper selector applies only when T is string. Distinct runs after upper-casing, so
        /// "ab" and "AB" become one value.
        /// </summary>
        private static IReadOnlyList<T> NormalizeValues<T>(Expression valuesExpression, Expression? selectorExpression)
        {
            var values = Expression.Lambda<Func<IEnumerable<T>>>(valuesExpression).Compile()
                .Invoke();

            values = values.Where(arg => arg != null);

            if (selectorExpression is Expression<Func<T, T>> selectorLambda)
            {
                var selector = selectorLambda.Compile();
                values = values.Select(v => selector.Invoke(v!));
            }

            return values.Distinct().ToList();
        }

        /// <summary>
        /// Passes for x.Id, (object)x.Id, v =&gt; x.Id == v and v =&gt; v == x.Id; a constant such
        /// as 5 fails.
        /// </summary>
        private bool ValidatePredicate(Expression predicateExpression) =>
                RemoveObjectBinary(RemoveObjectLambda(RemoveObjectConvert(predicateExpression))) is
                    MemberExpression;
    }
}
