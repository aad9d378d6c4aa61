/*
 * Typed accessors over IMiddlewareContext.UserData, each keeping its setting under a fixed string
 * key. Getters read with GetValueOrDefault, so a missing key yields the type's default, and
 * setters overwrite the key. Handles are kept in a list that is created on the first add.
 * GetQueryParameterName hands out sequential parameter names from a counter kept in the same bag.
 */
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Middleware.UserDataTypes;

namespace Briraria.Platform.Storage.Middleware;

public static class MiddlewareContextExtensions
{
    public delegate Task UploadFilesDelegate(List<BlobInfo> blobInfos, CancellationToken cancellationToken = default);
    /// <summary>
    /// Prefix for names from GetQueryParameterName, giving Briraria_parameter_0,
    /// Briraria_parameter_1 and so on.
    /// </summary>
    public const string QueryParameterPrefix = "Briraria_parameter_";

    public static bool GetHasCustomArguments(this IMiddlewareContext context)
    {
        // A missing key reads as false.
        return context.UserData.GetValueOrDefault<string, bool>("Briraria.Platform:HasCustomArguments");
    }

    public static void SetHasCustomArguments(this IMiddlewareContext context, bool value)
    {
        context.UserData["Briraria.Platform:HasCustomArguments"] = value;
    }

    public static CallInfo GetCallInfo(this IMiddlewareContext context)
    {
        return context.UserData.GetValueOrDefault<string, CallInfo>("Briraria.Platform:Clean:CallInfo");
    }

    public static void SetCallInfo(this IMiddlewareContext context, CallInfo value)
    {
        context.UserData["Briraria.Platform:Clean:CallInfo"] = value;
    }

    [Obsolete("Полиморфные ссылки подставляются напрямую в соответсвующее свойство IEnumerable")]
    public static List<KeyValuePair<object, object>> GetPolymorphicParentChildMap(this IMiddlewareContext context)
    {
        return context.UserData.GetValueOrDefault<string, List<KeyValuePair<object, object>>>("Briraria.Platform:PolymorphicParentChildMap");
    }

    [Obsolete("Полиморфные ссылки подставляются напрямую в соответсвующее свойство IEnumerable")]
    public static void SetPolymorphicParentChildMap(this IMiddlewareContext context, List<KeyValuePair<object, object>> value)
    {
        context.UserData["Briraria.Platform:PolymorphicParentChildMap"] = value;
    }

    [Obsolete("Полиморфные ссылки подставляются напрямую в соответсвующее свойство IEnumerable")]
    public static void EnsurePolymorphicParentChildMap(this IMiddlewareContext context)
    {
        if (context.GetPolymorphicParentChildMap() == null)
            context.SetPolymorphicParentChildMap(new List<KeyValuePair<object, object>>());
    }

    public static void AddHandle(this IMiddlewareContext context, Handle handle)
    {
        // The list is stored in UserData on first use, so later adds append to that same instance.
        var handles = context.UserData.GetValueOrDefault<string, List<Handle>>("Briraria.Platform:Handles");
        if (handles == null)
        {
            handles = new List<Handle>();
            context.UserData["Briraria.Platform:Handles"] = handles;
        }
        handles.Add(handle);
    }

    public static IReadOnlyList<Handle> GetHandles(this IMiddlewareContext context)
    {
        // With nothing under the handles key this returns an empty array, never null.
        return context.UserData.GetValueOrDefault<string, IReadOnlyList<Handle>>("Briraria.Platform:Handles") ?? Array.Empty<Handle>();
    }

    public static void SetVerifyRights(this IMiddlewareContext context, bool value)
    {
        context.UserData["Briraria.Platform:VERIFY_RIGHTS"] = value;
    }

    /// <summary>
    /// Nullable so callers can tell an unset flag (null) from an explicit false.
    /// </summary>
    public static bool? GetVerifyRights(this IMiddlewareContext context)
    {
        return context.UserData.GetValueOrDefault<string, bool?>("Briraria.Platform:VERIFY_RIGHTS");
    }

    public static void SetRequestId(this IMiddlewareContext context, string value)
    {
        context.UserData["Briraria.Platform:RequestId"] = value;
    }

    public static string GetRequestId(this IMiddlewareContext context)
    {
        return context.UserData.GetValueOrDefault<string, string>("Briraria.Platform:RequestId");
    }

    public static string GetQueryParameterName(this IMiddlewareContext context)
    {
        // Example: the first call finds no counter, stores 1 and returns Briraria_parameter_0; the
        // next call stores 2 and returns Briraria_parameter_1. A context built by copying this bag
        // starts from the copied counter.
        int result = 0;
        if (context.UserData.TryGetValue("Briraria.Platform:QueryParameterIndexCounter", out var dataValue))
        {
            // The stored value must be a boxed int, otherwise this cast throws.
            result = (int)dataValue;
        }
        context.UserData["Briraria.Platform:QueryParameterIndexCounter"] = result + 1;
        return $"{QueryParameterPrefix}{result}";
    }

    public static IMiddlewareContext GetOuterMiddlewareContext(this IMiddlewareContext context)
    {
        // A missing key yields null.
        return context.UserData.GetValueOrDefault<string, IMiddlewareContext>("Briraria.Platform:OuterMiddlewareContext");
    }
}
