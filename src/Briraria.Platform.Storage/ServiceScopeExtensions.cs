/*
 * Stores and reads a value per service scope through the scoped Reference<T> service, so services
 * resolved from that scope can share it.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage;

/// <summary>
/// See https://stackoverflow.com/questions/54865417/access-current-httpcontext-from-dbcontext-in-asp-net-core
/// </summary>
public static class ServiceScopeExtensions
{
    /// <summary>
    /// Does nothing when Reference&lt;T&gt; is not registered; otherwise every later Get&lt;T&gt;
    /// in the same scope returns target.
    /// </summary>
    public static void Set<T>(this IServiceScope scope, T target)
    {
        var reference = scope.ServiceProvider.GetService<Reference<T>>();
        if (reference != null)
            reference.Target = target;
    }

    public static T? Get<T>(this IServiceScope scope)
    {
        var reference = scope.ServiceProvider.GetService<Reference<T>>();
        return reference == null ? default : reference.Target;
    }
}
