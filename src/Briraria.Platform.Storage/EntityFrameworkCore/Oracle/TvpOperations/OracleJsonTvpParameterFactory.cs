/*
 * Serializes a sequence of key records into one JSON array and passes it as an Oracle JSON input
 * parameter, which the JSON_TABLE query built by OracleJsonTvpQueryProvider then unpacks. Decimal,
 * double and float values are written with the session's decimal separator from the number format
 * provider. DateTime values go through a custom converter, and Guid values go through a converter
 * that shares the pooled StringBuilder.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Microsoft.Extensions.ObjectPool;
using Oracle.ManagedDataAccess.Client;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.TvpOperations
{
    public class OracleJsonTvpParameterFactory : ITvpParameterFactory
    {
        private readonly IOracleNumberFormatProvider _numberFormatProvider;
        private readonly ObjectPool<StringBuilder> _stringBuilderPool;

        public OracleJsonTvpParameterFactory(ObjectPool<StringBuilder> stringBuilderPool,
            IOracleNumberFormatProvider numberFormatProvider)
        {
            _stringBuilderPool = stringBuilderPool;
            _numberFormatProvider = numberFormatProvider;
        }

        public DbParameter Create<T>(IEnumerable<T> enumerable, string name) 
            where T : class, IKeyRecord
        {
            // The first call may query the database, and the provider caches the result for an
            // hour, so later calls are cheap.
            var numberFormat = _numberFormatProvider.NumberFormat();
            // IncludeFields makes public fields serialize as well as properties, so record values
            // exposed as fields are not dropped.
            var serializerOptions = new JsonSerializerOptions() 
            { 
                IncludeFields = true,
            };
                
            serializerOptions.Converters.Add(new OracleJsonDecimalConverter(numberFormat));
            serializerOptions.Converters.Add(new OracleJsonDoubleConverter(numberFormat));
            serializerOptions.Converters.Add(new OracleJsonFloatConverter(numberFormat));
            serializerOptions.Converters.Add(new OracleJsonDateTimeConverter());
            serializerOptions.Converters.Add(new OracleJsonGuidConverter(_stringBuilderPool));

            // The default naming policy keeps member names unchanged, so each object's
            // Item1..ItemN keys line up with the '$.ItemN' paths in the generated COLUMNS clause.
            var json = JsonSerializer.Serialize(enumerable, serializerOptions);
            return new OracleParameter(name, OracleDbType.Json, json, ParameterDirection.Input);
        }
    }
}
