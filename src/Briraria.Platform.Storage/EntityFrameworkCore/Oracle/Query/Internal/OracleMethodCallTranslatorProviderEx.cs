/*
 * Registers three extra method-call translators on top of those the Oracle base provider sets up.
 * All three share the dependencies' SQL expression factory. The string translator wraps an
 * OracleStringMethodTranslator, which it receives as an argument.
 */
using Microsoft.EntityFrameworkCore.Query;
using Briraria.Platform.Storage.EntityFrameworkCore.Query.ExpressionTranslators;
using Oracle.EntityFrameworkCore.Infrastructure.Internal;
using Oracle.EntityFrameworkCore.Query.Internal;


namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.Query.Internal
{
  /// <summary>
  ///   This class only adds provider-specific translators via the AddTranslators method.
  /// </summary>
  public class OracleMethodCallTranslatorProviderEx : OracleMethodCallTranslatorProvider
  {
    public OracleMethodCallTranslatorProviderEx(RelationalMethodCallTranslatorProviderDependencies dependencies, IOracleOptions options) : base(dependencies, options)
    {
      var sqlExpressionFactory = dependencies.SqlExpressionFactory;

      // Called in the constructor after the base constructor has finished, so these translators
      // join the provider's existing set.
      AddTranslators(new IMethodCallTranslator[]
                     {
                       new StringMethodTranslator(sqlExpressionFactory, new OracleStringMethodTranslator(sqlExpressionFactory)),
                       new ComparisonTranslator(sqlExpressionFactory),
                       new LikeTranslator(sqlExpressionFactory),
                     });
    }
  }
}
