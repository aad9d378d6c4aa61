/*
 * A Handle subtype with no added behaviour, which GetBlobInfoAsync maps to the
 * application/octet-stream content type.
 */
namespace Briraria.Platform.Storage.Blob
{
    public class BlobHandle : Handle
    {
        public BlobHandle(string path, Type lightType, string lightPropertyName, Type heavyType, string heavyPropertyName, IKeyedEntity entity) 
            : base(path, lightType, lightPropertyName, heavyType, heavyPropertyName, entity)
        {
        }
    }
}
