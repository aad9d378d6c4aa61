namespace Briraria.Platform.CodeGeneration.Abstractions;

/// <summary>
/// Supplies the paths of assemblies that generated code is compiled against.
/// </summary>
public interface IReferencesProvider
{
    IEnumerable<string> GetReferences();
}
