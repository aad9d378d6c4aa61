/*
 * Injects a filter lambda into a LINQ expression tree wherever its entity type shows up. It works
 * as a query root, as a predicate parameter, as a member reached inside a lambda, or as a
 * collection navigation. "Sections" are related types whose lambda leads to the filtered entity,
 * so the filter can be applied to them by substitution. VisitMethodCall marks which lambdas are
 * predicates and visits arguments from last to first, so a predicate can take the filter before
 * its source is reached. The shared flag _wasFilterAdded then keeps the root from being filtered
 * twice. VisitLambda and VisitMember share a stack of FoundMemberState, one per lambda being
 * searched.
 */
using Briraria.Platform.Storage.Predicates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Briraria.Platform.Storage.Features.CustomFilterByEntity
{
    /// <summary>
    /// Holds mutable walk state (flags, stack, replacement target), so one instance serves one walk
    /// at a time.
    /// </summary>
    internal class FilterByEntityVisitor : ExpressionVisitor
    {
        /// <summary>
        /// Maps a section type to a lambda from that type to an expression of the filtered type,
        /// e.g. s =&gt; s.Order.
        /// </summary>
        private readonly IReadOnlyDictionary<Type, LambdaExpression> _sections;
        /// <summary>
        /// The filter itself; only its first parameter and body are used, the parameter being
        /// substituted by whatever entity expression is found.
        /// </summary>
        private readonly LambdaExpression _filter;
        /// <summary>
        /// When set, query roots are never wrapped in Where; only predicates and navigations get
        /// the filter.
        /// </summary>
        private bool _skipQueryRoot;
        /// <summary>
        /// Set once the filter is in the current scope; it stops roots and member searches from
        /// adding it again and is reset by each bool-returning call.
        /// </summary>
        private bool _wasFilterAdded;
        // the lambdas that are predicates (Func<…, bool> in the method's definition); true for those of All
        private readonly Dictionary<Expression, bool> _predicates = new();
        /// <summary>
        /// What a search over one lambda body found; the single-entity slots keep the last match,
        /// the section collection slot keeps all.
        /// </summary>
        private class FoundMemberState
        {
            public bool FilterTypeWasFoundInMember { get; private set; }
            public bool SectionTypeWasFoundInMember { get; private set; }
            public bool FilterTypeCollectionWasFoundInMember { get; private set; }
            public bool SectionTypeCollectionWasFoundInMember { get; private set; }
            public Expression? FoundFilteredEntity { get; private set; }
            public Expression? FoundFilteredEntityCollection { get; private set; }
            public List<(Type SectionType, Expression SectionEntity)> FoundSectionEntityCollection { get; private set; } = [];
            public (Type SectionType, Expression SectionEntity) FoundSectionEntity { get; private set; }

            public void FilterTypeFoundInMember(Expression foundFilteredEntity)
            {
                FilterTypeWasFoundInMember = true;
                FoundFilteredEntity = foundFilteredEntity;
            }

            public void SectionTypeFoundInMember(Type sectionType, Expression foundSectionEntity)
            {
                SectionTypeWasFoundInMember = true;
                FoundSectionEntity = (sectionType, foundSectionEntity);
            }

            public void FilterTypeCollectionFoundInMember(Expression foundFilteredEntityCollection)
            {
                FilterTypeCollectionWasFoundInMember = true;
                FoundFilteredEntityCollection = foundFilteredEntityCollection;
            }

            public void SectionTypeCollectionFoundInMember(Type sectionType, Expression foundSectionEntity)
            {
                SectionTypeCollectionWasFoundInMember = true;
                FoundSectionEntityCollection.Add((sectionType, foundSectionEntity));
            }
        }

        /// <summary>
        /// True only while SearchFilterTypeInLambda is visiting, so VisitMember records matches
        /// only then.
        /// </summary>
        private bool _needSearchMemberByFilterType;
        /// <summary>
        /// The top is the innermost lambda being searched, which VisitMember writes to through
        /// Peek.
        /// </summary>
        private Stack<FoundMemberState> _foundMemberState = new();
        /// <summary>
        /// While set, VisitMember swaps the member that is the same reference as
        /// _sourceMemberToReplace for _targetMemberToReplace.
        /// </summary>
        private bool _needReplaceMember;
        private Expression? _sourceMemberToReplace;
        private Expression? _targetMemberToReplace;

        internal FilterByEntityVisitor(IFilterPredicate predicate)
        {
            _filter = predicate.Filter;
            _sections = predicate.Sections;
            _skipQueryRoot = predicate.SkipQueryRoot;
        }
        /// <summary>
        /// EF query roots reach the visitor as extension nodes; an IQueryable&lt;E&gt; root is
        /// wrapped in Where when E is the filtered type or a section type.
        /// </summary>
        protected override Expression VisitExtension(Expression node)
        {
            if (_skipQueryRoot || _wasFilterAdded)
            {
                return base.VisitExtension(node);
            }

            if (node.Type.IsGenericType && node.Type.GetGenericTypeDefinition() == typeof(IQueryable<>))
            {
                Type elementType = node.Type.GetGenericArguments()[0];
                if (elementType.IsAssignableTo(_filter.Parameters[0].Type))
                {
                    return AddFilterToQueryableExpression(node, _filter);
                }

                // With several matching section keys the first in dictionary enumeration order
                // wins.
                Type? foundSectionType = _sections.Keys.FirstOrDefault(key => elementType.IsAssignableTo(key));
                if (foundSectionType != null)
                {
                    // Composes the filter through the section: with filter o => o.TenantId == 5
                    // and section s => s.Order, the result is s => s.Order.TenantId == 5.
                    var foundSectionPredicate = System.Linq.Expressions.Expression.Lambda(ParameterReplacer.ReplaceParameterRaw(_filter.Body, _filter.Parameters[0], _sections[foundSectionType].Body), _sections[foundSectionType].Parameters[0]);
                    return AddFilterToQueryableExpression(node, foundSectionPredicate);
                }
            }

            return base.VisitExtension(node);
        }



        /// <summary>
        /// Rebuilds the call with visited arguments, recording predicate lambdas first so
        /// VisitLambda can recognise them.
        /// </summary>
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            List<Expression> arguments = new();
            Expression? @object = node.Object;
            // A bool-returning call such as Any or All starts with no filter counted, so its own
            // predicate or source gets one even if an enclosing query already did.
            if (node.Type == typeof(bool))
            {
                _wasFilterAdded = false;
            }

            if (@object != null)
            {
                @object = Visit(@object);
            }

            // Any parameter whose delegate type (unwrapped from Expression<>) returns bool is
            // treated as a predicate; Queryable passes lambdas quoted, so the Quote's operand is
            // the key VisitLambda will see.
            var parameters = (node.Method.IsGenericMethod ? node.Method.GetGenericMethodDefinition() : node.Method).GetParameters();
            for (int i = 0; i < parameters.Length; i++)
            {
                var type = parameters[i].ParameterType.IsGenericType && parameters[i].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>) ? parameters[i].ParameterType.GetGenericArguments()[0] : parameters[i].ParameterType;
                if (typeof(Delegate).IsAssignableFrom(type) && type.GetMethod("Invoke")!.ReturnType == typeof(bool))
                    _predicates[node.Arguments[i] is UnaryExpression { NodeType: ExpressionType.Quote } quote ? quote.Operand : node.Arguments[i]] = node.Method.Name == nameof(Enumerable.All);
            }

            // Reverse order visits predicates before the source at Arguments[0]; a predicate that
            // adds the filter sets _wasFilterAdded, and VisitExtension then leaves the root alone.
            foreach (Expression argument in node.Arguments.Reverse())
            {
                var wasFilterAdded = _wasFilterAdded;
                var visited = Visit(argument);
                // a filtered navigation passed on to a method (Any, Sum …) goes as its Where, which EF translates there and a ToList it does not
                if (visited != argument && argument is MemberExpression && visited is MethodCallExpression { Method.Name: nameof(Enumerable.ToList) } toList
                    && node.Method.GetParameters()[node.Arguments.IndexOf(argument)].ParameterType.IsAssignableFrom(toList.Arguments[0].Type))
                    visited = toList.Arguments[0];
                arguments.Add(visited);
                // a second source (Concat, Union, Join …) does not filter the first one
                if (argument != node.Arguments[0] && typeof(IQueryable).IsAssignableFrom(argument.Type))
                    _wasFilterAdded = wasFilterAdded;
            }

            // Undoes the reverse visiting order so arguments match the method's parameters again.
            arguments.Reverse();
            return System.Linq.Expressions.Expression.Call(@object, node.Method, arguments);
        }

        /// <summary>
        /// Adds the filter to a predicate whose parameter is the filtered or a section type.
        /// Otherwise it searches the body for such members or collections and filters them.
        /// </summary>
        protected override Expression VisitLambda<T>(Expression<T> node)
        {
            LambdaExpression exp;
            FoundMemberState foundMemberState;
            bool isPredicate = _predicates.TryGetValue(node, out bool ofAll);
            // All is judged over the rows the filter lets through, the other predicates take only those rows
            Expression Join(Expression body, Expression filter) => ofAll ? Expression.OrElse(Expression.Not(filter), body) : Expression.AndAlso(body, filter);
            // the body's own collections and subqueries take the filter too
            Expression VisitedBody() => ((LambdaExpression)Visit(Expression.Lambda(node.Body, node.Parameters))).Body;

            if (isPredicate)
            {
                // Example: Where(x => x.Price > 10) with filter o => o.TenantId == 5 becomes x =>
                // x.Price > 10 && x.TenantId == 5; for All it becomes x => !(x.TenantId == 5) ||
                // x.Price > 10.
                ParameterExpression? filterParameterOfLambda = node.Parameters.FirstOrDefault(p => p.Type.IsAssignableTo(_filter.Parameters[0].Type));
                if (filterParameterOfLambda != null)
                {
                    var replacedForCurrentParameterFilter = ParameterReplacer.ReplaceParameterRaw(_filter.Body, _filter.Parameters[0], filterParameterOfLambda);
                    var body = VisitedBody(); // before the filter counts as added

                    _wasFilterAdded = true;
                    return System.Linq.Expressions.Expression.Lambda(Join(body, replacedForCurrentParameterFilter), node.Parameters);
                }

                ParameterExpression? sectionParameterOfLambda = node.Parameters.FirstOrDefault(p => _sections.Keys.Any(k => p.Type.IsAssignableTo(k)));
                if (sectionParameterOfLambda != null)
                {
                    // The section body is put into the filter first, then the section's own
                    // parameter is replaced by the lambda's parameter.
                    var sectionExpression = _sections.FirstOrDefault(x => sectionParameterOfLambda.Type.IsAssignableTo(x.Key)).Value;
                    var replacedForCurrentParameterFilter = ParameterReplacer.ReplaceParameterRaw(_filter.Body, _filter.Parameters[0], sectionExpression.Body);
                    replacedForCurrentParameterFilter = ParameterReplacer.ReplaceParameterRaw(replacedForCurrentParameterFilter, sectionExpression.Parameters[0], sectionParameterOfLambda);
                    var body = VisitedBody(); // before the filter counts as added

                    _wasFilterAdded = true;
                    return System.Linq.Expressions.Expression.Lambda(Join(body, replacedForCurrentParameterFilter), node.Parameters);
                }
            }

            (exp, foundMemberState) = SearchFilterTypeInLambda(node);

            // A nested predicate inside the body already carries the filter, so the body is
            // returned without further additions.
            if (_wasFilterAdded)
            {
                return exp;
            }



            if (isPredicate)
            {
                // For o => o.Customer.Name == "A" with Customer of the filtered type, the filter
                // is applied to o.Customer and joined with the body.
                if (foundMemberState.FilterTypeWasFoundInMember)
                {
                    var filterBody = ParameterReplacer.ReplaceParameterRaw(_filter.Body, _filter.Parameters[0], foundMemberState.FoundFilteredEntity!);
                    exp = System.Linq.Expressions.Expression.Lambda(Join(exp.Body, filterBody), exp.Parameters);

                    _wasFilterAdded = true;
                }

                if (foundMemberState.SectionTypeWasFoundInMember)
                {
                    var sectionData = foundMemberState.FoundSectionEntity;
                    var foundSectionPredicate = _sections[sectionData.SectionType];
                    var replacedParameterInSectionExpression = ParameterReplacer.ReplaceParameterRaw(_filter.Body, _filter.Parameters[0], foundSectionPredicate.Body);
                    replacedParameterInSectionExpression = ParameterReplacer.ReplaceParameterRaw(replacedParameterInSectionExpression, foundSectionPredicate.Parameters[0], sectionData.SectionEntity);
                    exp = System.Linq.Expressions.Expression.Lambda(Join(exp.Body, replacedParameterInSectionExpression), exp.Parameters);

                    _wasFilterAdded = true;
                }
            }

            // A navigation collection in the body, e.g. o => o.Lines.Count, is replaced in place
            // by its filtered Where.
            if (foundMemberState.FilterTypeCollectionWasFoundInMember)
            {
                var expressionByWhere = AddFilterToEnumerableExpression(foundMemberState.FoundFilteredEntityCollection!, _filter);
                exp = (LambdaExpression)ReplaceMember(exp, foundMemberState.FoundFilteredEntityCollection!, expressionByWhere)!;
            }

            // Each section collection found gets its own composed filter and replacement, one
            // after another on the same lambda.
            if (foundMemberState.SectionTypeCollectionWasFoundInMember)
            {
                foreach (var sectionData in foundMemberState.FoundSectionEntityCollection)
                {
                    var foundSectionPredicate = System.Linq.Expressions.Expression.Lambda(ParameterReplacer.ReplaceParameterRaw(_filter.Body, _filter.Parameters[0], _sections[sectionData.SectionType].Body), _sections[sectionData.SectionType].Parameters[0]);
                    var expressionByWhere = AddFilterToEnumerableExpression(sectionData.SectionEntity, foundSectionPredicate);
                    exp = (LambdaExpression)ReplaceMember(exp, sectionData.SectionEntity!, expressionByWhere)!;
                }
            }

            return exp;
        }

        /// <summary>
        /// Visits children first, then either replaces a member or records it in the top search
        /// state.
        /// </summary>
        protected override Expression VisitMember(MemberExpression node)
        {
            Expression result = base.VisitMember(node);

            // Members of constants are captured closure values, not entity paths, and are left
            // unfiltered.
            if (result is MemberExpression member && member.Expression is ConstantExpression)
                return result;

            // Matching is by reference, so only the exact node found during the search is
            // replaced.
            if (_needReplaceMember && result == _sourceMemberToReplace)
            {
                return _targetMemberToReplace!;
            }

            if (_needSearchMemberByFilterType && !_wasFilterAdded)
            {
                if (result.Type.IsAssignableTo(_filter.Parameters[0].Type))
                {
                    _foundMemberState.Peek().FilterTypeFoundInMember(result);
                }

                Type? sectionType = _sections.Keys.FirstOrDefault(x => result.Type.IsAssignableTo(x));
                if (sectionType != null)
                {
                    _foundMemberState.Peek().SectionTypeFoundInMember(sectionType, result);
                }

                // A member can count as several kinds at once; every kind that matches is
                // recorded.
                var enumerableType = EnumerableTypeOf(result.Type);
                if (enumerableType != null)
                {
                    if (enumerableType.GetGenericArguments()[0].IsAssignableTo(_filter.Parameters[0].Type))
                    {
                        _foundMemberState.Peek().FilterTypeCollectionFoundInMember(result);
                    }

                    Type? singleItemSectionType = _sections.Keys.FirstOrDefault(x => enumerableType.GetGenericArguments()[0].IsAssignableTo(x));
                    if (singleItemSectionType != null)
                    {
                        _foundMemberState.Peek().SectionTypeCollectionFoundInMember(singleItemSectionType, result);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Saves and restores the search flag around the visit, so an outer search resumes
        /// unchanged after a nested lambda, and returns the popped state of this lambda only.
        /// </summary>
        private (LambdaExpression newLambdaExpression, FoundMemberState foundMemberState) SearchFilterTypeInLambda<T>(Expression<T> node)
        {
            var needSearchMemberByFilterType = _needSearchMemberByFilterType;
            _needSearchMemberByFilterType = true;
            _foundMemberState.Push(new FoundMemberState());
            var exp = (LambdaExpression)base.VisitLambda(node);
            _needSearchMemberByFilterType = needSearchMemberByFilterType;

            return (exp, _foundMemberState.Pop());
        }


        /// <summary>
        /// Re-visits the tree with replace mode on and turns it off afterwards.
        /// </summary>
        private Expression ReplaceMember(Expression source, Expression searchMember, Expression newMember)
        {
            _needReplaceMember = true;
            _sourceMemberToReplace = searchMember;
            _targetMemberToReplace = newMember;

            Expression expression = Visit(source);

            _needReplaceMember = false;

            return expression;
        }


        /// <summary>
        /// The new parameter has the query's own element type, so a filter written for an interface
        /// or base type yields Where&lt;Order&gt; on an IQueryable&lt;Order&gt;.
        /// </summary>
        private Expression AddFilterToQueryableExpression(Expression expression, LambdaExpression filterExpression)
        {
            // the filter may be written for an interface or base type of the query's element
            var parameter = Expression.Parameter(expression.Type.GetGenericArguments()[0], filterExpression.Parameters[0].Name);
            return Expression.Call(typeof(Queryable), "Where", new[] { parameter.Type }, expression, Expression.Lambda(ParameterReplacer.ReplaceParameterRaw(filterExpression.Body, filterExpression.Parameters[0], parameter), parameter));
        }
        /// <summary>The IEnumerable&lt;T&gt; that <paramref name="type"/> is or implements; none for string.</summary>
        private static Type? EnumerableTypeOf(Type type) =>
            type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? type
                : type == typeof(string) ? null : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));

        /// <summary>
        /// Builds Enumerable.Where over a navigation collection. Unless the member is declared
        /// IEnumerable&lt;T&gt;, it wraps the result to match the declared type.
        /// </summary>
        private Expression AddFilterToEnumerableExpression(Expression expression, LambdaExpression filterExpression)
        {
            // the filter may be written for an interface or base type of the collection's element
            var itemType = EnumerableTypeOf(expression.Type)!.GetGenericArguments()[0];
            // Example: an ICollection<Line> member accepts List<Line>, so the result is
            // Lines.Where(...).ToList(); a type List<T> cannot fill gets ToHashSet.
            var parameter = Expression.Parameter(itemType, filterExpression.Parameters[0].Name);
            var where = Expression.Call(typeof(Enumerable), "Where", new[] { itemType }, expression, Expression.Lambda(ParameterReplacer.ReplaceParameterRaw(filterExpression.Body, filterExpression.Parameters[0], parameter), parameter));
            // a List<T>/ICollection<T>/ISet<T> navigation keeps its type, so that its members (Count) still apply
            return expression.Type.IsAssignableFrom(where.Type) ? where
                : Expression.Call(typeof(Enumerable), expression.Type.IsAssignableFrom(typeof(List<>).MakeGenericType(itemType)) ? "ToList" : "ToHashSet", new[] { itemType }, where);
        }

    }
}
