/*
 * Rewrites a member access on an entity to its case-normalized form and records the entity
 * property it resolved. A string property with an upper-case reference property becomes an access
 * to that property. A string property that is not case sensitive becomes a ToUpper call, and other
 * members are visited normally. StringMethodVisitor creates a new instance for each member it
 * hands over.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using System.Linq.Expressions;
using System.Reflection;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Query;

public class MemberVisitor : ExpressionVisitor
{
  private readonly DbContext _context;
  private readonly IClassTypeProvider _classTypeProvider;
  private static readonly MethodInfo ToUpper = typeof(string).GetMember("ToUpper").First() as MethodInfo;

  public MemberVisitor(DbContext context, IClassTypeProvider classTypeProvider)
  {
    _context = context;
    _classTypeProvider = classTypeProvider;
  }

  /// <summary>
  /// Set on each qualifying member visited, so after a walk it holds the last one's property. It is
  /// null when the entity type or the property isn't found.
  /// </summary>
  public IProperty Property { get; private set; }

  protected override Expression VisitMember(MemberExpression node)
  {
    var memberType = Nullable.GetUnderlyingType(node.Type) ?? node.Type;
    if (memberType == typeof(string) || memberType.IsPrimitive || memberType.IsEnum)
    {
      // Try to get entity type from the expression
      var type = _classTypeProvider.GetClassType(node.Expression.Type);
      var entityType = _context.Model.FindEntityTypeEx(type);
      // Capture the property being accessed
      Property = entityType?.FindProperty(node.Member.Name);

      if (Property != null && Property.ClrType == typeof(string))
      {
        var keyPropertyRef = Property.GetUpperPropertyRef();
        if (keyPropertyRef is not null)
        {
          var info = node.Expression!.Type.GetMember(keyPropertyRef).OfType<PropertyInfo>().FirstOrDefault();
          if (info == null)
            throw new MissingMemberException(node.Expression.Type.FullName, keyPropertyRef);

          return Expression.MakeMemberAccess(node.Expression, info);
        }

        if (!Property.IsCaseSensitive())
        {
          return Expression.Call(node, ToUpper);
        }
      }
    }
    return base.VisitMember(node);
  }
}
