/*
 * Turns a sequence of key records into a queryable source; the name is optional.
 */
using System.Collections.Generic;
using System.Linq;

namespace Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;

public interface ITvpQueryProvider
{
    IQueryable<T> CreateQuery<T>(IEnumerable<T> enumerable, string name = null)
        where T : class, IKeyRecord;
}
