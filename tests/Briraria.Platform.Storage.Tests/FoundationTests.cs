/*
 * Checks how HbmProviderType aliases map to DbProviderType, the null ordering of each provider,
 * the refusal of HbmProviderType.None, and the resource-based message of GetRequiredProperty.
 */
using Briraria.Platform.Common;
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.Extensions;
using Xunit;

namespace Briraria.Platform.Storage.Tests;

public class FoundationTests
{
    [Theory]
    [InlineData(HbmProviderType.SqlServer, DbProviderType.SqlServer, true)]
    [InlineData(HbmProviderType.PostgreSQL, DbProviderType.PostgreSql, false)]
    [InlineData(HbmProviderType.OracleDataAccess, DbProviderType.Oracle, false)]
    public void Provider_aliases_map_to_one_provider(HbmProviderType hbm, DbProviderType expected, bool nullsLowest)
    {
        var providerType = hbm.ToDbProviderType();

        Assert.Equal(expected, providerType);
        // Among these rows, only SQL Server is expected to sort nulls as the lowest value.
        Assert.Equal(nullsLowest, providerType.IsNullConsideredLowestValue());
    }

    [Fact]
    public void Missing_provider_is_not_supported() =>
        Assert.Throws<NotSupportedException>(() => HbmProviderType.None.ToDbProviderType());

    [Fact]
    public void Missing_property_message_comes_from_the_resources()
    {
        var e = Assert.Throws<ArgumentException>(() => typeof(string).GetRequiredProperty("Nope"));

        // The exact text pins the resource string, with the property name filled in.
        Assert.Equal("Property 'Nope' not found.", e.Message);
    }
}
