/*
 * Collects middleware options from configuration. For every child of Briraria:Modules it looks for
 * a MiddlewareOptions section and binds each inner section whose key exactly equals the middleware
 * type's name. The collected list then goes to MiddlewareOptions.TopologicalJoin to be merged.
 * Modules without a matching section contribute nothing, and the key comparison is case-sensitive.
 */
using Microsoft.Extensions.Configuration;
using Briraria.Platform.Middleware;

namespace Briraria.Platform.Storage.Middleware;

public static class ConfigurationExtensions
{
    public static MiddlewareOptions GetMiddlewareOptions(this IConfiguration configuration, MiddlewareType middlewareType)
    {
        var allMiddlewares = new List<MiddlewareOptions>();
        foreach (var module in configuration.GetSection("Briraria:Modules").GetChildren())
        {
            foreach (var section in module.GetChildren())
            {
                if (section.Key == "MiddlewareOptions")
                {
                    foreach (var innerSection in section.GetChildren())
                    {
                        if (innerSection.Key == middlewareType.ToString())
                        {
                            var options = innerSection.Get<MiddlewareOptions>();
                            allMiddlewares.Add(options);
                        }
                    }
                }
            }
        }
        return MiddlewareOptions.TopologicalJoin(allMiddlewares);
    }
}
