/*
 * Turns a Guid into a 32-character uppercase hex string, two digits per byte in ToByteArray order,
 * so the first three groups read reversed compared with Guid.ToString.
 */
using System;
using System.Text;
using Microsoft.Extensions.ObjectPool;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.TvpOperations
{
    internal static class OracleGuidToStringConverter
    {
        public static string Convert(Guid value, ObjectPool<StringBuilder> stringBuilderPool)
        {
            var stringBuilder = stringBuilderPool.Get();
            try
            {
                var bytes = value.ToByteArray();
                for(var i = 0; i < bytes.Length; i++)
                {
                    var b = bytes[i];
                    stringBuilder.Append($"{b:X2}");
                }

                return stringBuilder.ToString();
            }
            finally
            {
                // This runs after ToString has produced the result, and it returns the builder to
                // the pool even when appending throws.
                stringBuilderPool.Return(stringBuilder);
            }
        }
    }
}
