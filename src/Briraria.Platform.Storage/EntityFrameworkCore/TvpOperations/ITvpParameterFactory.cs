/*
 * Builds a named database parameter from a sequence of key records.
 */
using System.Collections.Generic;

namespace Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;

public interface ITvpParameterFactory
{
    System.Data.Common.DbParameter Create<T>(IEnumerable<T> enumerable, string name)
        where T : class, IKeyRecord;
}
