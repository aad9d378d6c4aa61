/*
 * Creates pooled-table parameters for ITvpParameterFactory callers. The returned
 * SqlServerTableValuedParameter is disposable, and disposing it returns its table to the pool, so
 * the caller owns that disposal.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Runtime.CompilerServices;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;

namespace Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.TvpOperations;

public class SqlServerTableValuedParameterFactory : ITvpParameterFactory
{
    /// <inheritdoc />
    public DbParameter Create<T>(IEnumerable<T> enumerable, string name) where T : class, IKeyRecord =>
        new SqlServerTableValuedParameter<T>(enumerable, name);
}
