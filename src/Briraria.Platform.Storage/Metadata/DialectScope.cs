/*
 * Create and drop text for one provider type. The provider is fixed, while SetDialectScope may
 * overwrite both texts.
 */
using Briraria.Platform.Metadata;

namespace Briraria.Platform.Storage.Metadata;

public class DialectScope
{
    public DialectScope(HbmProviderType providerType, string createText, string dropText)
    {
        ProviderType = providerType;
        CreateText = createText;
        DropText = dropText;
    }

    public HbmProviderType ProviderType { get; }
    public string DropText { get; set; }
    public string CreateText { get; set; }
}
