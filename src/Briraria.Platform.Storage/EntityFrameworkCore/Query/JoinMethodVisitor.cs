/*
 * Rewrites LINQ Join calls so that both key selectors compare alike. VisitMethodCall converts each
 * key selector and collects the string entity properties of the outer and inner keys with
 * StringPropertyCollector. It pairs those properties by position and pushes the pairs while the
 * Join's non-source arguments are visited again. VisitUnary decides whether members belong to a
 * key selector, and VisitMember swaps each paired member for its upper-case reference property or
 * a ToUpper call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using System.Linq.Expressions;
using System.Reflection;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Query;

public class JoinMethodVisitor : ExpressionVisitor
{
  private static readonly MethodInfo ToUpper = typeof(string).GetMethod("ToUpper", Type.EmptyTypes)!;
  private readonly IClassTypeProvider _classTypeProvider;
  private readonly DbContext _context;
  private readonly Stack<string> _methodNames;
  private readonly Stack<(IProperty, IProperty)[]> _stringProperties;
  /// <summary>
  /// Reset at every quoted lambda by VisitUnary; it is true while inside a one-parameter key
  /// selector of the Join being rewritten.
  /// </summary>
  private bool _isKeySelector;

  public JoinMethodVisitor(ICurrentDbContext context, IClassTypeProvider classTypeProvider)
  {
    _classTypeProvider = classTypeProvider;
    _context = context.Context;
    _methodNames = new Stack<string>();
    _stringProperties = new Stack<(IProperty, IProperty)[]>();
    _isKeySelector = true;
  }

  protected override Expression VisitMethodCall(MethodCallExpression node)
  {
    if (node.Method.Name == "Join")
    {
      var outerKeySelector = node.Arguments[2];
      var innerKeySelector = node.Arguments[3];
      var newArguments = node.Arguments.ToList();

      // The pushed name tells VisitNew that it is converting Join key selectors.
      _methodNames.Push(node.Method.Name);
      newArguments[2] = ConvertKeySelector(outerKeySelector);
      newArguments[3] = ConvertKeySelector(innerKeySelector);
      _methodNames.Pop();

      node = Expression.Call(node.Object, node.Method, newArguments);

      var outerKeySelectorCollector = new StringPropertyCollector(_context, _classTypeProvider);
      outerKeySelectorCollector.Visit(outerKeySelector);

      var innerKeySelectorCollector = new StringPropertyCollector(_context, _classTypeProvider);
      innerKeySelectorCollector.Visit(innerKeySelector);

      // Zip pairs properties by position and stops at the shorter list: keys new { a.Name, a.Code
      // } and new { b.Title } give the one pair (Name, Title).
      var stringProperties = outerKeySelectorCollector.StringProperties.Zip(innerKeySelectorCollector.StringProperties).ToArray();
      var sources = node.Arguments.Take(2).Select(Visit).ToList(); // the sources' own columns stay as they are
      _stringProperties.Push(stringProperties);

      // The pop afterwards keeps these pairs from affecting expressions outside this Join.
      var expression = node.Update(node.Object, sources.Concat(node.Arguments.Skip(2).Select(Visit)));

      _stringProperties.Pop();

      return expression;
    }

    return base.VisitMethodCall(node);
  }

  private Expression ConvertKeySelector(Expression keySelector)
  {
    switch (keySelector)
    {
      // A quoted lambda with a bare member body is rebuilt unquoted, with a Convert to its return
      // type, only when that type is numeric; otherwise it is kept as it came.
      case UnaryExpression { Operand: LambdaExpression { Body: MemberExpression member } lambda }:
        if (lambda.ReturnType.IsNumeric())
          keySelector = Expression.Lambda(Expression.Convert(member, lambda.ReturnType), lambda.Parameters);
        break;
      case LambdaExpression lambda:
        keySelector = Expression.Lambda(Visit(lambda.Body), lambda.Parameters);
        break;
      default:
        keySelector = Visit(keySelector);
        break;
    }

    return keySelector;
  }

  protected override Expression VisitNew(NewExpression node)
  {
    if (!_methodNames.TryPeek(out var name) && name != "Join")
    {
      return base.VisitNew(node);
    }

    if (node.Members == null || node.Arguments.Count == 0)
    {
      return base.VisitNew(node);
    }

    if (node.Members != null && node.Arguments.Count > 0)
    {
      var newArguments = node.Arguments.Select(arg => arg.Type.IsNumeric() ? Expression.Convert(arg, arg.Type) : (Expression)Visit(arg)).ToList();
      return Expression.New(node.Constructor, newArguments, node.Members);
    }

    return base.VisitNew(node);
  }

  protected override Expression VisitUnary(UnaryExpression node)
  {
    // only a quoted lambda starts or ends a key selector, not the conversions inside one
    if (node.NodeType == ExpressionType.Quote)
      _isKeySelector = false;
    // A one-parameter lambda is a key selector, while the two-parameter result selector is not, so
    // members in the result selector keep their case.
    if (_stringProperties.TryPeek(out _) && node.NodeType == ExpressionType.Quote)
    {
      if (node.Operand is LambdaExpression operand)
        _isKeySelector = operand.Parameters.Count == 1;
    }

    return base.VisitUnary(node);
  }

  protected override Expression VisitMember(MemberExpression node)
  {
    if (_isKeySelector && node.Expression != null && _stringProperties.TryPeek(out var stringProperties))
    {
      // Members match by name on either side of a pair; the matched property goes first and its
      // partner second.
      foreach (var (first, second) in stringProperties)
      {
        if (first.Name == node.Member.Name)
        {
          return VisitStringProperties(node, first, second);
        }
        else if (second.Name == node.Member.Name)
        {
          return VisitStringProperties(node, second, first);
        }
      }
    }

    return base.VisitMember(node);
  }

  /// <summary>
  /// Take outer Name, which is not case sensitive, and inner Code, which is case sensitive, with
  /// neither having a reference property. Name reaches the last check and Code the first case
  /// check, so both become ToUpper calls. A member stays unchanged only when both properties are
  /// case sensitive and neither has a reference.
  /// </summary>
  private Expression VisitStringProperties(MemberExpression node, IProperty first, IProperty second)
  {
    var keyPropertyRef = first.GetUpperPropertyRef();
    if (keyPropertyRef != null)
    {
      // The reference property is read on the same object; if that type lacks it,
      // MissingMemberException is thrown.
      var info = node.Expression!.Type.GetMember(keyPropertyRef).OfType<PropertyInfo>().FirstOrDefault();
      if (info == null)
        throw new MissingMemberException(node.Expression.Type.FullName, keyPropertyRef);

      return Expression.MakeMemberAccess(node.Expression, info);
    }

    if ((!second.IsCaseSensitive()))
    {
      return Expression.Call(node, ToUpper);
    }

    if (second.GetUpperPropertyRef() is not null)
    {
      return Expression.Call(node, ToUpper);
    }

    if ((!first.IsCaseSensitive()))
    {
      return Expression.Call(node, ToUpper);
    }

    return base.VisitMember(node);
  }
}
