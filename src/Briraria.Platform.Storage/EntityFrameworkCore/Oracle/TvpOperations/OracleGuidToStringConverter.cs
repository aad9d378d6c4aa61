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
                var chars = value.ToByteArray();
                for(var i = 0; i < chars.Length; i++)
                {
                    var c = chars[i];
                    stringBuilder.Append($"{c:X2}");
                }

                return stringBuilder.ToString();
            }
            finally
            {
                stringBuilderPool.Return(stringBuilder);
            }
        }
    }
}
