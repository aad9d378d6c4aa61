/*
 * Extends the SQL Server method-call translator provider with three extra translators, so LINQ
 * method calls in queries can be turned into SQL by them as well as by the built-in ones. All the
 * work happens in the constructor, after the base constructor has registered the provider's own
 * translators.
 */
using System.Collections.Generic;
using Briraria.Platform.Storage.EntityFrameworkCore.Query.ExpressionTranslators;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.SqlServer.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.SqlServer.Query.Internal;

namespace Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.Query.Internal;

public class SqlServerMethodCallTranslatorProviderEx : SqlServerMethodCallTranslatorProvider
{
    public SqlServerMethodCallTranslatorProviderEx(RelationalMethodCallTranslatorProviderDependencies dependencies,
        ISqlServerSingletonOptions sqlServerSingletonOptions)
        : base(dependencies, sqlServerSingletonOptions)
    {
        var sqlExpressionFactory = dependencies.SqlExpressionFactory;
        var list = new List<IMethodCallTranslator>
        {
            new StringMethodTranslator(sqlExpressionFactory,
                new SqlServerStringMethodTranslator(sqlExpressionFactory, sqlServerSingletonOptions)),
            new ComparisonTranslator(sqlExpressionFactory),
            new LikeTranslator(sqlExpressionFactory),
        };
        // AddTranslators puts these ahead of the translators registered by the base constructor,
        // so they get the first chance at each call.
        AddTranslators(list);
    }
}
