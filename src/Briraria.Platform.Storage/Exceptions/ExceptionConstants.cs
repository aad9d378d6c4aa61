/*
 * Holds one shared string constant, the key named Code.
 */
namespace Briraria.Platform.Storage.Exceptions
{
    public class ExceptionConstants
    {
        public const string CodeKey = "Code";
    }
}
