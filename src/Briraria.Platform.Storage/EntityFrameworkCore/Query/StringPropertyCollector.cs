/*
 * Collects, in visit order, the entity string properties read directly off a lambda parameter,
 * resolving the entity type through the class-type provider. JoinMethodVisitor runs one collector
 * per key selector and pairs the two lists by index, so the order here decides which outer and
 * inner properties are matched.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using System.Linq.Expressions;
using Thinktecture;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Query;

internal sealed class StringPropertyCollector : ExpressionVisitor
{
  private readonly DbContext _context;
  private readonly IClassTypeProvider _classTypeProvider;
  public readonly List<IProperty> StringProperties = new List<IProperty>();

  public StringPropertyCollector(DbContext context, IClassTypeProvider classTypeProvider)
  {
    _context = context;
    _classTypeProvider = classTypeProvider;
  }

  protected override Expression VisitMember(MemberExpression node)
  {
    if (node.Member.DeclaringType != null)
    {
      if (node.Expression is ParameterExpression parameter && node.Member.DeclaringType.Namespace != null)
      {
        var type = _classTypeProvider.GetClassType(parameter.Type);
        var property = _context.GetEntityType(type).FindProperty(node.Member.Name);
        if (property != null && property.ClrType == typeof(string))
        {
          StringProperties.Add(property);
        }
      }
    }

    return base.VisitMember(node);
  }
}
