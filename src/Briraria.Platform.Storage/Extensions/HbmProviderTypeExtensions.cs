/*
 * Converts between provider enumerations: one extension maps a metadata provider type to the
 * common database provider type, and the other classifies a context's database by its EF Core
 * provider name, returning None for unrecognized names. The two methods are independent, and
 * neither calls the other.
 */
using Briraria.Platform.Common;
using Briraria.Platform.Metadata;
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Briraria.Platform.Storage.Extensions
{
   public static class HbmProviderTypeExtensions
   {
      /// <summary>
      /// Only Npgsql, OracleDataAccess and SqlClient map across; any other value, such as None,
      /// throws NotSupportedException carrying the value's name.
      /// </summary>
      public static DbProviderType ToDbProviderType(this HbmProviderType providerType)
         => providerType switch
         {
            HbmProviderType.Npgsql => DbProviderType.Npgsql,
            HbmProviderType.OracleDataAccess => DbProviderType.OracleDataAccess,
            HbmProviderType.SqlClient => DbProviderType.SqlClient,
            _ => throw new NotSupportedException(providerType.ToString())
         };

      /// <summary>The provider of a context's database, from its EF Core provider name.</summary>
      public static HbmProviderType GetProviderType(this DatabaseFacade database)
         => database.ProviderName switch
         {
            "Npgsql.EntityFrameworkCore.PostgreSQL" => HbmProviderType.Npgsql,
            "Microsoft.EntityFrameworkCore.SqlServer" => HbmProviderType.SqlServer,
            "Oracle.EntityFrameworkCore" => HbmProviderType.Oracle,
            _ => HbmProviderType.None
         };
   }
}
