/*
 * Maps each database provider type to whether NULL sorts as the lowest value.
 */
using Briraria.Platform.Common;

namespace Briraria.Platform.Storage.Extensions
{
    public static class DbProviderTypeExtensions
    {
        /// <summary>
        /// SqlServer and any unlisted provider yield true; PostgreSql and Oracle yield false.
        /// </summary>
        public static bool IsNullConsideredLowestValue(this DbProviderType providerType) => providerType switch
        {
            DbProviderType.SqlServer => true,
            DbProviderType.PostgreSql => false,
            DbProviderType.Oracle => false,
            _ => true,
        };

    }
}
