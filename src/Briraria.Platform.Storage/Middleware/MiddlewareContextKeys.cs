/*
 * Constant keys for middleware context data. Every key except AppDataPrefix starts with the
 * platform prefix, which keeps the platform's own entries in one recognisable namespace.
 */
namespace Briraria.Platform.Storage.Middleware;

public static class MiddlewareContextKeys
{
    public const string BrirariaPlatformPrefix = "Briraria.Platform:";
    /// <summary>
    /// This prefix nests under the platform prefix, so CallInfo becomes
    /// "Briraria.Platform:Clean:CallInfo".
    /// </summary>
    public const string BrirariaPlatformCleanOnTransferToInnerCallPrefix = $"{BrirariaPlatformPrefix}Clean:";
    public const string AppDataPrefix = "AppData:";
    public const string HasCustomArguments = $"{BrirariaPlatformPrefix}HasCustomArguments";
    public const string PolymorphicParentChildMap = $"{BrirariaPlatformPrefix}PolymorphicParentChildMap";
    public const string VerifyRights = $"{BrirariaPlatformPrefix}VERIFY_RIGHTS";
    public const string OuterMiddlewareContext = $"{BrirariaPlatformPrefix}OuterMiddlewareContext";
    /// <summary>
    /// CallInfo is the only key here that uses the Clean sub-prefix.
    /// </summary>
    public const string CallInfo = $"{BrirariaPlatformCleanOnTransferToInnerCallPrefix}CallInfo";
    public const string ChangeTrackerIndex = $"{BrirariaPlatformPrefix}ChangeTrackerIndex";
    public const string RequestId = $"{BrirariaPlatformPrefix}RequestId";
    public const string QueryParameterIndexCounter = $"{BrirariaPlatformPrefix}QueryParameterIndexCounter";
    public const string Handles = $"{BrirariaPlatformPrefix}Handles";
    public const string UploadFiles = $"{BrirariaPlatformPrefix}UploadFiles";
}
