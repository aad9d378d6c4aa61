/*
 * Runs every query that EF Core executes or compiles, synchronously or asynchronously, through a
 * fixed chain of five expression visitors before handing it to the base QueryCompiler. Three of
 * the visitors receive the current context and this compiler, which serves them as the
 * IClassTypeProvider that maps an interface type to an entity's CLR type.
 */
using System.Linq.Expressions;
using Briraria.Platform.Storage.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Microsoft.EntityFrameworkCore.Storage;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure;

/// <summary>
/// EF Core's query compiler that first rewrites string comparisons of the query to compare case-insensitively
/// (unless a property is case-sensitive), then hands the query on.
/// </summary>
public class ChangeQueryCompiler : QueryCompiler, IClassTypeProvider
{
    private readonly ICurrentDbContext _currentContext;
    private readonly IModel _model;

    public ChangeQueryCompiler(
        IQueryContextFactory queryContextFactory,
        ICompiledQueryCache compiledQueryCache,
        ICompiledQueryCacheKeyGenerator compiledQueryCacheKeyGenerator,
        IDatabase database,
        IDiagnosticsLogger<DbLoggerCategory.Query> logger,
        ICurrentDbContext currentContext,
        IEvaluatableExpressionFilter evaluatableExpressionFilter,
        IModel model)
        : base(queryContextFactory, compiledQueryCache, compiledQueryCacheKeyGenerator, database, logger, currentContext,
            evaluatableExpressionFilter, model)
    {
        _currentContext = currentContext;
        _model = model;
    }

    /// <summary>
    /// When the model has no entity type for the given type, the type itself is returned.
    /// </summary>
    public Type GetClassType(Type interfaceType) => _model.FindEntityTypeEx(interfaceType)?.ClrType ?? interfaceType;

    /// <summary>
    /// Direct execution and both compiled forms pass through the same Change, so compiled queries
    /// carry the same rewritten tree as directly executed ones.
    /// </summary>
    public override TResult Execute<TResult>(Expression query) => base.Execute<TResult>(Change(query));

    public override TResult ExecuteAsync<TResult>(Expression query, CancellationToken cancellationToken = default) =>
        base.ExecuteAsync<TResult>(Change(query), cancellationToken);

    public override Func<QueryContext, TResult> CreateCompiledQuery<TResult>(Expression query) =>
        base.CreateCompiledQuery<TResult>(Change(query));

    public override Func<QueryContext, TResult> CreateCompiledAsyncQuery<TResult>(Expression query) =>
        base.CreateCompiledAsyncQuery<TResult>(Change(query));

    private Expression Change(Expression query)
    {
        // Each visitor works on the previous one's output, so reordering these steps changes what
        // later visitors see; the not-operation pass runs on the fully rewritten tree.
        query = new StringEqualityChangeVisitor().Visit(query);
        query = new StringMethodVisitor(_currentContext, this).Visit(query);
        query = new JoinMethodVisitor(_currentContext, this).Visit(query);
        query = new ContainsMethodVisitor(_currentContext, this).Visit(query);
        return new StringNotOperationVisitor().Visit(query);
    }
}
