using Briraria.Platform.Common;
using Briraria.Platform.Metadata;
using System;

namespace Briraria.Platform.Storage.Extensions
{
   public static class HbmProviderTypeExtensions
   {
      public static DbProviderType ToDbProviderType(this HbmProviderType providerType)
         => providerType switch
         {
            HbmProviderType.Npgsql => DbProviderType.Npgsql,
            HbmProviderType.OracleDataAccess => DbProviderType.OracleDataAccess,
            HbmProviderType.SqlClient => DbProviderType.SqlClient,
            _ => throw new NotSupportedException(providerType.ToString())
         };
   }
}
