using System.Reflection;

namespace Briraria.Platform.Common;

/// <summary>
/// Loads assemblies and removes the outdated ones.
/// </summary>
public interface IAssemblyProvider
{
    Assembly LoadAssemblyFrom(string path);

    void DeleteObsoleteAssemblies(DirectoryInfo parent, DirectoryInfo actual, string assemblyName);

    IAssemblyProvider UseAssemblyContext(bool useAssemblyContext = true);
}
