/*
 * Evaluates member reads on captured values and on static members into constants, normalized to
 * the given property's case rule. VisitMember resolves the member's own expression first, so a
 * chain like closure.filter.Names folds step by step into a single constant.
 * CreateConstantExpression then shapes the value. String array and list initializers are handled
 * separately by wrapping their elements in ToUpper calls.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using System.Linq.Expressions;
using System.Reflection;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Query;

public class ValuesVisitor : ExpressionVisitor
{
  private static readonly MethodInfo ToUpper = typeof(string).GetMethod("ToUpper", Type.EmptyTypes)!;
  private IProperty? _property;

  public ValuesVisitor(IProperty property)
  {
    _property = property;
  }

  protected override Expression VisitMember(MemberExpression memberExpression)
  {
    var expression = Visit(memberExpression.Expression);
    if (expression is ConstantExpression constantExpression)
    {
      var container = constantExpression.Value;
      var member = memberExpression.Member;
      if (member is FieldInfo fieldInfo)
      {
        var value = fieldInfo.GetValue(container);
        return CreateConstantExpression(value);
      }

      if (member is PropertyInfo propertyInfo)
      {
        var value = propertyInfo.GetValue(container, null);
        return CreateConstantExpression(value);
      }
    }

    // static property
    if (expression is null)
    {
      var member = memberExpression.Member;
      if (member is FieldInfo fieldInfo)
      {
        var value = fieldInfo.GetValue(null);
        return CreateConstantExpression(value);
      }

      if (member is PropertyInfo propertyInfo)
      {
        var value = propertyInfo.GetValue(null, null);
        return CreateConstantExpression(value);
      }
    }

    return base.VisitMember(memberExpression);
  }

  private ConstantExpression CreateConstantExpression(object? value)
  {
    var upper = _property is not null && !_property.IsCaseSensitive();
    // Sequences come back as List<T>, so a string[] member yields a List<string> constant. With a
    // property that is not case sensitive, { "ab", null, "AB" } becomes { "AB" }; with a
    // case-sensitive one it becomes { "ab", "AB" }.
    if (value is IEnumerable<string> strings)
    {
      return Expression.Constant(strings.Where(s => s is not null).Select(s => upper ? s.ToUpper() : s).Distinct().ToList());
    }
    else if (value is string str)
    {
      return Expression.Constant(upper ? str.ToUpper() : str);
    }
    else if (value is IEnumerable<long> ids)
    {
      return Expression.Constant(ids.Distinct().ToList());
    }
    else if (value is IEnumerable<long?> nullableIds)
    {
      return Expression.Constant(nullableIds.Where(l => l.HasValue).Distinct().ToList());
    }
    else
    {
      return Expression.Constant(value);
    }
  }

  protected override Expression VisitNewArray(NewArrayExpression node)
  {
    // Only array literals of strings are rewritten; each element is wrapped in ToUpper as it
    // stands, without being visited.
    if (node.Type.IsAssignableTo(typeof(IEnumerable<string>)) && _property is not null && !_property.IsCaseSensitive())
    {
      var newExpressions = node.Expressions.Select(e => Expression.Call(e, ToUpper)).Cast<Expression>().ToArray();

      return Expression.NewArrayInit(typeof(string), newExpressions);
    }

    return base.VisitNewArray(node);
  }

  protected override Expression VisitListInit(ListInitExpression node)
  {
    // Matches any generic type whose first type argument is string, and wraps only the
    // string-typed arguments of each Add call.
    if (node.NewExpression.Type.IsGenericType
      && node.NewExpression.Type.GetGenericArguments().FirstOrDefault() == typeof(string)
      && _property is not null && !_property.IsCaseSensitive())
    {
      var newElementInits = node.Initializers.Select(init =>
      {
        return Expression.ElementInit(
                 init.AddMethod,
                 init.Arguments.Select(arg => arg.Type == typeof(string) ? Expression.Call(arg, ToUpper) : arg));
      }).ToList();

      return Expression.ListInit(node.NewExpression, newElementInits);
    }
    return base.VisitListInit(node);
  }
}
