/*
 * Wraps a key record sequence in one Npgsql parameter of type T[]. The sequence is enumerated
 * once, when the parameter is created.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Npgsql;
using NpgsqlTypes;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.TvpOperations
{
    public class NpgsqlTvpParameterFactory : ITvpParameterFactory
    {
        public DbParameter Create<T>(IEnumerable<T> enumerable, string name) where T : class, IKeyRecord
        {
            return new NpgsqlParameter<T[]>(name, enumerable.ToArray());
        }
    }
}
