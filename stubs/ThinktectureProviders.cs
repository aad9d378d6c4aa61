// Stand-in for the provider factories of Thinktecture.EntityFrameworkCore.{SqlServer,PostgreSQL,Oracle}
// that this library registers: each hands on to the provider's own EF Core generator or processor.
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.SqlServer.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.SqlServer.Query.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.Internal;
using Npgsql.EntityFrameworkCore.PostgreSQL.Query.Internal;
using Oracle.EntityFrameworkCore.Infrastructure.Internal;
using Oracle.EntityFrameworkCore.Query.Internal;
using Oracle.EntityFrameworkCore.Query.Sql.Internal;

namespace Thinktecture.EntityFrameworkCore.Query;

public class ThinktectureSqlServerQueryableMethodTranslatingExpressionVisitorFactory(
    QueryableMethodTranslatingExpressionVisitorDependencies dependencies,
    RelationalQueryableMethodTranslatingExpressionVisitorDependencies relationalDependencies,
    ISqlServerSingletonOptions options)
    : SqlServerQueryableMethodTranslatingExpressionVisitorFactory(dependencies, relationalDependencies, options);

/// <summary>
/// This stub and its siblings only pass their arguments to the provider's EF Core factory, so they
/// yield EF Core's plain generator or processor. The Thinktecture factories instead create their
/// own subclasses, which also render that library's extra SQL expressions.
/// </summary>
public class ThinktectureSqlServerQuerySqlGeneratorFactory(
    QuerySqlGeneratorDependencies dependencies, IRelationalTypeMappingSource typeMappingSource, ISqlServerSingletonOptions options)
    : SqlServerQuerySqlGeneratorFactory(dependencies, typeMappingSource, options);

public class ThinktectureSqlServerParameterBasedSqlProcessorFactory(
    RelationalParameterBasedSqlProcessorDependencies dependencies, ISqlServerSingletonOptions options)
    : SqlServerParameterBasedSqlProcessorFactory(dependencies, options);

public class ThinktectureNpgsqlQuerySqlGeneratorFactory(
    QuerySqlGeneratorDependencies dependencies, IRelationalTypeMappingSource typeMappingSource, INpgsqlSingletonOptions options)
    : NpgsqlQuerySqlGeneratorFactory(dependencies, typeMappingSource, options);

public class ThinktectureNpgsqlParameterBasedSqlProcessorFactory(RelationalParameterBasedSqlProcessorDependencies dependencies)
    : NpgsqlParameterBasedSqlProcessorFactory(dependencies);

public class ThinktectureOracleQuerySqlGeneratorFactory(
    QuerySqlGeneratorDependencies dependencies, IRelationalTypeMappingSource typeMappingSource, IOracleOptions options)
    : OracleQuerySqlGeneratorFactory(dependencies, typeMappingSource, options);

public class ThinktectureOracleParameterBasedSqlProcessorFactory(RelationalParameterBasedSqlProcessorDependencies dependencies)
    : OracleParameterBasedSqlProcessorFactory(dependencies);
