/*
 * Reads the current Oracle session's NLS_NUMERIC_CHARACTERS setting and turns its decimal
 * character into a NumberFormatInfo. The parameter factories use it to write numbers that Oracle
 * can parse back. The result sits in the injected IMemoryCache for one hour, so only a cache miss
 * touches the database.
 */
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Caching.Memory;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.TvpOperations
{
    public class OracleNumberFormatProvider : IOracleNumberFormatProvider
    {
        private readonly DbContext _context;
        private readonly IMemoryCache _memoryCache;

        public OracleNumberFormatProvider(
            ICurrentDbContext context,
            IMemoryCache memoryCache)
        {
            _context = context.Context;
            _memoryCache = memoryCache;
        }

        public NumberFormatInfo NumberFormat()
        {
            // The key has no per-context part, so every instance sharing this cache reads the same
            // entry, and whichever session fills it first decides the separator until it expires.
            var cacheKey = ($"{nameof(OracleNumberFormatProvider)}", nameof(NumberFormat));

            if(_memoryCache.TryGetValue(cacheKey, out NumberFormatInfo numberFormatInfo))
            {
                return numberFormatInfo;
            }
            
            var connection = _context.Database.GetDbConnection();

            // A closed connection is opened here and left open after the query.
            if(connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            using var command = connection.CreateCommand();
            command.CommandText = "SELECT VALUE FROM NLS_SESSION_PARAMETERS WHERE PARAMETER = 'NLS_NUMERIC_CHARACTERS'";
            
            using var reader = command.ExecuteReader(CommandBehavior.SingleRow);
            if(!reader.Read())
            {
                // Getting no row for the setting is reported as an OperationCanceledException that
                // carries the class name.
                throw new OperationCanceledException(nameof(OracleNumberFormatProvider));
            }
            // The value holds the decimal character followed by the group separator, so ".,"
            // yields "." and ",." yields ",". Only the first character is kept.
            var separator = reader.GetString(0).Substring(0, 1);

            numberFormatInfo = new NumberFormatInfo()
            {
                NumberDecimalSeparator = separator
            };

            // A cache configured with a size limit rejects entries that have no Size, so each
            // entry counts as 1. Set also returns the value it stored.
            return _memoryCache.Set(cacheKey, numberFormatInfo, new MemoryCacheEntryOptions() 
            { 
                Size = 1 
            }.SetAbsoluteExpiration(TimeSpan.FromHours(1)));
        }
    }
}
