using Briraria.Platform.Common.Algorithms;

namespace Briraria.Platform.Middleware;

/// <summary>One middleware of a pipeline, named by its type.</summary>
public class MiddlewareUse
{
    /// <summary>Assembly-qualified type name; an open generic is closed by the registration.</summary>
    public string Type { get; set; }

    public bool Active { get; set; } = true;

    public Type GetMiddlewareType() => System.Type.GetType(Type, throwOnError: true)!;
}

/// <summary>The ordered middleware of a pipeline, bound from configuration.</summary>
public class MiddlewareOptions
{
    public List<MiddlewareUse> Uses { get; set; } = [];

    /// <summary>
    /// Joins the pipelines of several modules into one that keeps each one's relative order, each middleware type once.
    /// </summary>
    public static MiddlewareOptions TopologicalJoin(IEnumerable<MiddlewareOptions> options)
    {
        var lists = options.Where(o => o?.Uses != null).Select(o => o.Uses).ToList();
        var uses = new Dictionary<Type, MiddlewareUse>();
        var predecessors = new Dictionary<Type, HashSet<Type>>();
        var order = new List<Type>();

        foreach (var list in lists)
        {
            Type? previous = null;
            foreach (var use in list)
            {
                var type = use.GetMiddlewareType();
                if (!uses.ContainsKey(type))
                {
                    uses[type] = use;
                    predecessors[type] = [];
                    order.Add(type);
                }
                if (previous != null && previous != type)
                    predecessors[type].Add(previous);
                previous = type;
            }
        }

        var result = order.TopologicalSort(type => predecessors[type]).Select(type => uses[type]).ToList();

        return new MiddlewareOptions { Uses = result };
    }
}
