/*
 * Replaces the Npgsql method-call translator provider with one that adds translators for string
 * methods, comparisons and LIKE on top of the provider's own set. The string translator is handed
 * an NpgsqlStringMethodTranslator built from the same expression factory and type mapping source.
 */
using Briraria.Platform.Storage.EntityFrameworkCore.Query.ExpressionTranslators;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql.EntityFrameworkCore.PostgreSQL.Query.ExpressionTranslators.Internal;
using Npgsql.EntityFrameworkCore.PostgreSQL.Storage.Internal;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.Query.Internal;

public class NpgsqlMethodCallTranslatorProviderEx : NpgsqlMethodCallTranslatorProvider
{
   public NpgsqlMethodCallTranslatorProviderEx(
      RelationalMethodCallTranslatorProviderDependencies dependencies,
      IModel model,
      IDbContextOptions contextOptions)
      : base(dependencies, model, contextOptions)
   {
      var sqlExpressionFactory = dependencies.SqlExpressionFactory;
      // The cast requires the Npgsql type mapping source and throws for any other.
      var typeMappingSource = (NpgsqlTypeMappingSource)dependencies.RelationalTypeMappingSource;

      // All three are added in one call, after the base constructor has registered the provider's
      // own translators.
      AddTranslators(new IMethodCallTranslator[]
                     {
                        new StringMethodTranslator(sqlExpressionFactory, new NpgsqlStringMethodTranslator(typeMappingSource, sqlExpressionFactory)),
                        new ComparisonTranslator(sqlExpressionFactory),
                        new LikeTranslator(sqlExpressionFactory)
                     });
   }
}
