/*
 * Exposes a sequence of key records as an EF queryable by building raw Oracle SQL that shreds one
 * XmlType parameter through XMLTABLE. CreateQuery chooses the parameter name, builds the SQL from
 * T's Item properties, gets the value from the injected factory, and passes both to FromSqlRaw,
 * which binds the parameter in place of {0}. The class also holds the DateTime text format and the
 * matching Oracle timestamp mask, which the XML parameter factory and the JSON query provider use
 * as well.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.ObjectPool;
using Oracle.ManagedDataAccess.Client;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.TvpOperations
{
    // https://stackoverflow.com/a/3683379
    public class OracleXmlTvpQueryProvider : ITvpQueryProvider
    {
        /// <summary>
        /// This is the .NET pattern used to write DateTime values as text, with seven fractional
        /// digits.
        /// </summary>
        public const string DateTimeToStringFormat = @"yyyy-MM-dd HH:mm:ss.fffffff";
        /// <summary>
        /// This Oracle mask reads the text above back: HH24 matches the 24-hour HH, and FF takes
        /// the fractional seconds.
        /// </summary>
        public const string DateTimeToTimestampFormat = @"yyyy-MM-dd HH24:MI:SS.FF";

        private readonly DbContext _context;
        private readonly ITvpParameterFactory _factory;
        private readonly ObjectPool<StringBuilder> _stringBuilderPool;

        public OracleXmlTvpQueryProvider(
            ICurrentDbContext context, 
            ITvpParameterFactory factory,
            ObjectPool<StringBuilder> stringBuilderPool)
        {
            _context = context.Context;
            _factory = factory;
            _stringBuilderPool = stringBuilderPool;
        }

        public IQueryable<T> CreateQuery<T>(IEnumerable<T> enumerable, string name = null) 
            where T : class, IKeyRecord
        {
            // A null, empty or whitespace name falls back to the name GetParameterName derives
            // from T.
            if (string.IsNullOrWhiteSpace(name))
            {
                name = typeof(T).GetParameterName();
            }

            var sql = CreateSql<T>();
            // The factory has to produce XML whose ROW children are named Item1..ItemN.
            var parameter = _factory.Create(enumerable, name);

            return _context.Set<T>().FromSqlRaw(sql, parameter);
        }

        private string CreateSql<T>() where T : class, IKeyRecord
        {
            var stringBuilder = _stringBuilderPool.Get();

            try
            {
                stringBuilder.Append("SELECT");

                // Only properties whose names start with "Item" are used, and they are renamed
                // Item1..ItemN by array position, so each property's type is matched to the column
                // at the same index.
                var propertyInfos = typeof(T).GetProperties()
                    .Where(p => p.Name.StartsWith("Item"))
                    .ToArray();

                for(var i = 0; i < propertyInfos.Length; i++)
                {
                    if (i != 0)
                    {
                        stringBuilder.AppendFormat(",");
                    }
                    
                    var propertyInfo = propertyInfos[i];
                    var itemName = "Item" + (i + 1);
                    
                    if(propertyInfo.PropertyType == typeof(DateTime))
                    {
                        // DateTime columns are read as VARCHAR2(100) text and converted here with
                        // TO_TIMESTAMP under the same alias.
                        stringBuilder.AppendFormat("\nTO_TIMESTAMP(\"{0}\", '{1}') \"{0}\"", 
                            itemName, DateTimeToTimestampFormat);
                    }
                    else if(propertyInfo.PropertyType == typeof(Guid))
                    {
                        // Guid columns are read as 32-character hex text and turned into RAW by
                        // HEXTORAW.
                        stringBuilder.AppendFormat("\nHEXTORAW(\"{0}\") \"{0}\"", 
                            itemName);
                    }
                    else
                    {
                        stringBuilder.AppendFormat("\n\"{0}\"", itemName);
                    }
                }

                // The {0} is appended literally and later bound to the parameter by FromSqlRaw.
                // '/ROWSET/ROW' produces one result row per ROW element.
                stringBuilder.Append(@"
FROM XMLTABLE(
    '/ROWSET/ROW' PASSING {0}
COLUMNS");

                for (var i = 0; i < propertyInfos.Length; i++)
                {
                    if (i != 0)
                    {
                        stringBuilder.AppendFormat(",");
                    }
                    
                    var propertyInfo = propertyInfos[i];
                    var itemName = "Item" + (i + 1);

                    // Any property type not listed in OracleMappings, including nullable types,
                    // throws KeyNotFoundException here.
                    var dataType = OracleMappings.BuiltInTypes[propertyInfo.PropertyType];

                    // The PATH is relative to each ROW element. For example, a string Item2 emits
                    // "Item2" VARCHAR2(512) PATH 'Item2'.
                    stringBuilder.AppendFormat("\n\"{0}\" {1} PATH '{0}'", itemName, dataType);
                }

                stringBuilder.AppendFormat(")");

                // For an int and a DateTime this yields SELECT "Item1", TO_TIMESTAMP("Item2",
                // mask) "Item2" FROM XMLTABLE('/ROWSET/ROW' PASSING {0} COLUMNS ...).
                return stringBuilder.ToString();
            }
            finally
            {
                // reset position to 0
                _stringBuilderPool.Return(stringBuilder);
            }
        }
    }
}
