/*
 * Builds an Oracle array parameter bound to a user-defined collection type named from T. When none
 * of T's generic arguments is Guid, the records are passed unchanged. Otherwise each record is
 * rebuilt as a KeyRecord whose Guid arguments become byte[], with every Guid value converted by
 * ToByteArray, so the values fit a RAW attribute.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Query;
using System.Linq;
using Microsoft.EntityFrameworkCore.Diagnostics;
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Design;
using System;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.TvpOperations
{
    public class OracleTvpParameterFactory : ITvpParameterFactory
    {
        public DbParameter Create<T>(IEnumerable<T> enumerable, string name)
            where T : class, IKeyRecord
        {
            // An array is cast and reused, while any other sequence is materialized once with
            // ToArray.
            var arr = enumerable.GetType().IsArray
                ? (T[])enumerable
                : enumerable.ToArray();
            // T's generic arguments are taken as its member types. A non-generic T has none, so
            // All returns true and the records go through unchanged.
            var genericArguments = typeof(T).GetGenericArguments();
            if (genericArguments.All(t => t != typeof(Guid)))
            {
                return new OracleParameter(name, OracleDbType.Array, arr, ParameterDirection.Input)
                {
                    UdtTypeName = typeof(T).GetTvpArrayTypeName()
                };
            }

            for (var i = 0; i < genericArguments.Length; i++)
            {
                if (genericArguments[i] == typeof(Guid))
                {
                    genericArguments[i] = typeof(byte[]);
                }
            }
            // Only one to five arguments map to a KeyRecord definition, and anything else throws.
            // For example, arguments (int, Guid) become KeyRecord<int, byte[]>.
            var keyRecordDefinedType = genericArguments.Length switch
            {
                1 => typeof(KeyRecord<>),
                2 => typeof(KeyRecord<,>),
                3 => typeof(KeyRecord<,,>),
                4 => typeof(KeyRecord<,,,>),
                5 => typeof(KeyRecord<,,,,>),
                _ => throw new ArgumentOutOfRangeException(nameof(genericArguments)),
            };

            var keyRecordType = keyRecordDefinedType.MakeGenericType(genericArguments);
            var elementsTransformed = new object[arr.Length];

            for (var i = 0; i < arr.Length; i++)
            {
                var element = arr[i];
                // Values are read by index through IKeyRecord, in the same order as the generic
                // arguments.
                var args = new object[element.Length];

                for (var j = 0; j < element.Length; j++)
                {
                    var value = element.GetValue(j);
                    if (value is Guid guid)
                    {
                        value = guid.ToByteArray();
                    }
                    args[j] = value;
                }

                // Activator picks the KeyRecord constructor that accepts these values in order.
                var record = Activator.CreateInstance(keyRecordType, args);
                elementsTransformed[i] = record;
            }

            // The UDT name still comes from T rather than from the rebuilt type, so both paths
            // bind to the same database collection type.
            return new OracleParameter(name, OracleDbType.Array, elementsTransformed, ParameterDirection.Input)
            {
                UdtTypeName = typeof(T).GetTvpArrayTypeName()
            };
        }
    }
}
