/*
 * Creates a structured SqlParameter whose value is a SqlServerTvpDataReader, so SqlClient reads
 * the records from the reader while sending the command instead of from a filled DataTable. The
 * table type name is the record type's TVP array type name in the dbo schema.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;
using Microsoft.Data.SqlClient;

namespace Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.TvpOperations;

public class SqlServerTvpDataReaderParameterFactory : ITvpParameterFactory
{
    /// <inheritdoc />
    public DbParameter Create<T>(IEnumerable<T> enumerable, string name) where T : class, IKeyRecord
    {
        var tvpName = $"dbo.{typeof(T).GetTvpArrayTypeName()}";
        var reader = new SqlServerTvpDataReader<T>(enumerable);
        return new SqlParameter()
        {
            ParameterName = name,
            Value = reader,
            TypeName = tvpName,
            SqlDbType = SqlDbType.Structured,
            Direction = ParameterDirection.Input,
        };
    }
}
