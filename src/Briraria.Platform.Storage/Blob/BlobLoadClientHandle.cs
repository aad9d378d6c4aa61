/*
 * Packs a handle's interface name, token, path and primary-key values into a base64 string of
 * UTF-8 JSON, and rebuilds a handle from such a string. The object array of key values is excluded
 * from JSON, so it is flattened into PKValuesSerialized by SimpleTypeSerializer before writing and
 * restored from that string after reading.
 */
using System;
using System.Text;
using System.Text.Json;

namespace Briraria.Platform.Storage.Blob
{
    [Serializable]
    public class BlobLoadClientHandle
    {
        private const char TrueStr = '1';
        private const char FalseStr = '0';

        public string InterfaceName { get; set; }
        public string JsonWebToken { get; set; }
    
        [System.Text.Json.Serialization.JsonIgnore]
        public object[] PKValues { get; set; }
        public string PKValuesSerialized { get; set; }
        public string Path { get; set; }
        
        /// <summary>
        /// Overwrites PKValuesSerialized on every call, so the JSON always carries the current
        /// PKValues rather than a stale copy.
        /// </summary>
        private string SerializeToJsonInBase64()
        {
            PKValuesSerialized = Briraria.Platform.Storage.Utilities.SimpleTypeSerializer.Serialize(PKValues);
            string rawString = System.Text.Json.JsonSerializer.Serialize(this);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(rawString));
        }
        
        private static BlobLoadClientHandle DeserializeFromJsonInBase64(string base64)
        {
            // Null or empty input yields null instead of throwing; malformed base64 still throws
            // from Convert.FromBase64String.
            if (String.IsNullOrEmpty(base64))
                return null;
            byte[] stringBytes = Convert.FromBase64String(base64);
            string jsonString = Encoding.UTF8.GetString(stringBytes);
            BlobLoadClientHandle handle = System.Text.Json.JsonSerializer.Deserialize<BlobLoadClientHandle>(jsonString);
            handle.PKValues = Briraria.Platform.Storage.Utilities.SimpleTypeSerializer.Deserialize(handle.PKValuesSerialized);
            return handle;
        }

        public string Serialize()
        {
            return SerializeToJsonInBase64();
        }
        
        public static BlobLoadClientHandle Deserialize(string serializedHandle)
        {
            return DeserializeFromJsonInBase64(serializedHandle);
        }
    }
}
