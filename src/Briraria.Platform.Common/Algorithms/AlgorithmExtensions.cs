using System.Security.Cryptography;
using System.Text;

namespace Briraria.Platform.Common.Algorithms;

public static class AlgorithmExtensions
{
    /// <summary>Hex string of the hash of the UTF-8 bytes of <paramref name="value"/>.</summary>
    public static string ComputeHashString(this HashAlgorithm algorithm, string value) =>
        Convert.ToHexString(algorithm.ComputeHash(Encoding.UTF8.GetBytes(value)));

    /// <summary>Orders the items so that each comes after its dependencies; throws on a cycle.</summary>
    public static IEnumerable<T> TopologicalSort<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> dependencies)
    {
        var sorted = new List<T>();
        var state = new Dictionary<T, bool>(); // false: visiting, true: done

        void Visit(T item)
        {
            if (state.TryGetValue(item, out var done))
            {
                if (!done) throw new InvalidOperationException("Cyclic dependency found.");
                return;
            }

            state[item] = false;
            foreach (var dependency in dependencies(item))
                Visit(dependency);
            state[item] = true;
            sorted.Add(item);
        }

        foreach (var item in source)
            Visit(item);

        return sorted;
    }
}
