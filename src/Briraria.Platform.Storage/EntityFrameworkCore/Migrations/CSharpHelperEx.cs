using Briraria.Platform.Storage.Metadata;
using Microsoft.EntityFrameworkCore.Design.Internal;
using Microsoft.EntityFrameworkCore.Storage;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

/// <summary>
/// Writes the snapshots of the automatic and static migrations: the model's database objects
/// (<c>HasDatabaseObject</c>) have no C# literal and are not part of a snapshot, which migrations diff by tables.
/// </summary>
public class CSharpHelperEx(ITypeMappingSource typeMappingSource) : CSharpHelper(typeMappingSource)
{
    /// <summary>
    /// A SortedDictionary&lt;string, DatabaseObject&gt; value is written as null, so the snapshot
    /// can still be generated. Every other value goes to the base.
    /// </summary>
    public override string UnknownLiteral(object? value) =>
        value is SortedDictionary<string, DatabaseObject> ? "null" : base.UnknownLiteral(value);
}
