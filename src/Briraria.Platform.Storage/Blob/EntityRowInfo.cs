/*
 * Holds an interface name, a handle path, and key property names with their values.
 */
namespace Briraria.Platform.Storage.Blob
{
    public class EntityRowInfo
    {
        public string InterfaceName { get; set; }
        public string PathToHandle { get; set; }
        public string[] PKProperties { get; set; }
        public object[] PKValues { get; set; }
    }
}
