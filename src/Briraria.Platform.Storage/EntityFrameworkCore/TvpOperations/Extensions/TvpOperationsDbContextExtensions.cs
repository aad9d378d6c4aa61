/*
 * Turns an in-memory sequence of key records into an IQueryable through the ITvpQueryProvider
 * resolved from the context. The array overload only forwards to the sequence overload.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;

public static class TvpOperationsDbContextExtensions
{
    public static IQueryable<T> AsQueryable<T>(this IDbContext context,T[] array,string? name = null) where T : class, IKeyRecord
    {
        return context.AsQueryable(array.AsEnumerable(),name);
    }

    public static IQueryable<T> AsQueryable<T>(this IDbContext context,IEnumerable<T> enumerable,string? name = null) where T : class, IKeyRecord
    {
        // The cast throws InvalidCastException when the IDbContext is not a DbContext, and name
        // reaches the provider unchanged, even when null.
        return ((DbContext)context).GetService<ITvpQueryProvider>().CreateQuery<T>(enumerable,name);
    }
}
