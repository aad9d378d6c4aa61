/*
 * Extends `IQueryable` composition in three ways: rewriting a query beneath chosen trailing
 * operators, adding `Where` calls built from a parameter and a predicate body or from filter
 * objects, and applying per-entity predicate visitors to the whole tree. Each method builds a new
 * expression and recreates the query through `source.Provider.CreateQuery`, so the result stays on
 * the source's provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Briraria.Platform.Storage.Features.CustomFilterByEntity;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.FilterExpressionItems;
using Briraria.Platform.Storage.Filters.FilterItems;
using Briraria.Platform.Storage.Predicates;

namespace Briraria.Platform.Storage.Extensions
{
   public static class LinqExtensions
   {
      /// <summary>
      /// Hands an always-false `Where` to `ModifyQueryInsidePaging`, which passes it on to
      /// `ModifierQueryableVisitor`.
      /// </summary>
      public static IQueryable<T> InsertFalseInsidePaging<T>(this IQueryable<T> source)
      {
         return source.ModifyQueryInsidePaging(static src => src.Where(static x => false));
      }

      public static IQueryable<T> ModifyQueryInsidePaging<T>(this IQueryable<T> source, Func<IQueryable<T>, IQueryable<T>> modifyRootQuery)
      {
         return new ModifierQueryableVisitor<T>(source, modifyRootQuery).GetModifiedQueryable();
      }

      /// <summary>
      /// Peels outer calls whose method name is in the list. For `q.OrderBy(o).Skip(10).Take(5)`
      /// with "Skip" and "Take", it pushes `Take`, then `Skip`, and stops at `OrderBy`. The
      /// modifier then runs on `q.OrderBy(o)`. Popping reattaches `Skip(10)` first and then
      /// `Take(5)`. If nothing was peeled, the modifier receives `source` directly.
      /// </summary>
      public static IQueryable<T> ModifyRootQuery<T>(this IQueryable<T> source, Func<IQueryable<T>, IQueryable<T>> modifyRootQuery, params string[] removableMethodNames)
      {
         if ( removableMethodNames == null )
         {
            throw new ArgumentNullException(nameof(removableMethodNames));
         }

         var processComplete = false;
         var rootExpression = source.Expression;
         var rootMethodCallExpressions = new Stack<(MethodCallExpression MethodCallExpression, Expression[] Args)>();
         while ( processComplete == false )
         {
            processComplete = true;
            if ( rootExpression is MethodCallExpression rootMethodCallExpression && removableMethodNames.Contains(rootMethodCallExpression.Method.Name) )
            {
               // The arguments are copied into an array, because the node's argument collection is
               // read-only. Slot 0 is replaced with the modified inner query before `Update`.
               rootMethodCallExpressions.Push((rootMethodCallExpression, [.. rootMethodCallExpression.Arguments]));
               rootExpression = rootMethodCallExpression.Arguments[0];
               processComplete = false;
            }
         }
         if ( rootMethodCallExpressions.Count == 0 )
         {
            return modifyRootQuery.Invoke(source);
         }

         var modifiedRootExpression = modifyRootQuery.Invoke(source.Provider.CreateQuery<T>(rootExpression)).Expression;
         while ( rootMethodCallExpressions.Count > 0 )
         {
            var (methodCall, arguments) = rootMethodCallExpressions.Pop();
            arguments[0] = modifiedRootExpression;
            // The instance argument is null because `Queryable` operators are static methods.
            modifiedRootExpression = methodCall.Update(null, arguments);
         }
         return source.Provider.CreateQuery<T>(modifiedRootExpression);
      }

      /// <summary>
      /// Wraps the body in a lambda over `parameterExpression` and quotes it, since
      /// `Queryable.Where` expects an expression argument. A null predicate, such as an empty
      /// `And`/`Or` result, returns `source` unchanged.
      /// </summary>
      public static IQueryable<TEntity> Where<TEntity>(this IQueryable<TEntity> source, ParameterExpression parameterExpression, Expression predicateExpression)
      {
         if ( predicateExpression != null )
         {
            string filter = nameof(Queryable.Where);
            var returnType = typeof(TEntity);
            var lambdaExpression = Expression.Lambda(predicateExpression, parameterExpression);
            var whereMethodCall = Expression.Call(typeof(Queryable), filter, new[] { returnType },
                source.Expression, Expression.Quote(lambdaExpression));

            return source.Provider.CreateQuery<TEntity>(whereMethodCall);
         }
         return source;
      }

      /// <summary>
      /// Here the filter is wrapped together with `TEntity` and passed on without a null check,
      /// unlike the `QueryFilterItem` overloads below, which return `source` for a null filter.
      /// </summary>
      public static IQueryable<TEntity> Where<TEntity>(this IQueryable<TEntity> source, QueryFilter filter, ProviderArgs providerArgs)
      {
         return source.Where(new QueryFilterExpressionItem(filter, typeof(TEntity), providerArgs));
      }

      public static IQueryable<TEntity> Where<TEntity>(this IQueryable<TEntity> source, QueryFilter filter, IServiceProvider serviceProvider)
      {
         return source.Where(filter, new ProviderArgs(serviceProvider));
      }

      public static IQueryable<TEntity> Where<TEntity>(this IQueryable<TEntity> source, QueryFilterItem filter, ProviderArgs providerArgs)
      {
         return filter is null ? source : source.Where(new QueryFilterExpressionItem(filter, providerArgs));
      }

      public static IQueryable<TEntity> Where<TEntity>(this IQueryable<TEntity> source, QueryFilterItem filter, IServiceProvider serviceProvider)
      {
         return filter is null ? source : source.Where(filter, new ProviderArgs(serviceProvider));
      }

      /// <summary>
      /// Turns the item into a top-level predicate and its parameter, and then defers to the
      /// parameter-based `Where`, which skips a null predicate.
      /// </summary>
      private static IQueryable<TEntity> Where<TEntity>(this IQueryable<TEntity> source, QueryFilterExpressionItem queryFilterExpressionItem)
      {
         var (predicateExpression, parameterExpression) = queryFilterExpressionItem.ToTopLevelExpression();
         return source.Where(parameterExpression, predicateExpression);
      }

      /// <summary>
      /// Each `FilterByEntityVisitor` rewrites the tree produced by the previous one, in the
      /// provider's order. With no predicates, the query is recreated from the unchanged
      /// expression.
      /// </summary>
      public static IQueryable<TSource> AddFilterByPredicates<TSource>(this IQueryable<TSource> source, FilterPredicateProvider filterPredicateProvider)
      {
         var predicateExpression = source.Expression;
         foreach ( var filterPredicate in filterPredicateProvider.FilterPredicates )
         {
            predicateExpression = new FilterByEntityVisitor(filterPredicate).Visit(predicateExpression);
         }
         return source.Provider.CreateQuery<TSource>(predicateExpression);
      }
   }
}
