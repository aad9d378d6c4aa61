/*
 * Passes all six arguments unchanged to the Handle constructor and adds no state or behavior, so
 * it differs from Handle only in its type.
 */
using System;

namespace Briraria.Platform.Storage.Blob
{
    /// <summary>A handle of XML data.</summary>
    public class XmlHandle : Handle
    {
        public XmlHandle(string path, Type lightType, string lightPropertyName, Type heavyType, string heavyPropertyName, IKeyedEntity entity) : base(path, lightType, lightPropertyName, heavyType, heavyPropertyName, entity)
        {
        }
    }
}
