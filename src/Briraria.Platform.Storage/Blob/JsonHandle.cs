/*
 * A Handle subtype that adds no members and passes every constructor argument unchanged to Handle.
 */
using System;
using Briraria.Platform.Storage.Blob.BlobUris;

namespace Briraria.Platform.Storage.Blob
{
    public class JsonHandle : Handle
    {
        public JsonHandle(string path, Type lightType, string lightPropertyName, Type heavyType, string heavyPropertyName, IKeyedEntity entity) : base(path, lightType, lightPropertyName, heavyType, heavyPropertyName, entity)
        {
        }
    }
}
