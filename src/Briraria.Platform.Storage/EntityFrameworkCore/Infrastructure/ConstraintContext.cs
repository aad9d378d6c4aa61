namespace Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure;

/// <summary>
/// Represents a context that maintains a collection of database constraints.
/// </summary>
/// <remarks>
/// The ConstraintContext class stores constraint information (such as check constraints or other database-level constraints)
/// in a dictionary, where each key is the name of a constraint and the value provides the detailed constraint SQL.
/// The dictionary is case insensitive based on invariant culture.
/// </remarks>
public class ConstraintContext : IConstraintContext
{
    /// <inheritdoc/>
    public Dictionary<string, string> Constraints { get; } = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
}
