/*
 * Holds the settings of one DbContext registration: the provider, the connection string, and the
 * type names of the context interface and implementation. Optional naming, command timeout and
 * pool size overrides stay null when unset. Both lifetimes default to Scoped.
 */
using Briraria.Platform.Metadata;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage;

/// <summary>
/// A DbContext registration described by settings.
/// </summary>
public class ContextOptions
{
    public HbmProviderType ProviderType { get; set; }
    public string ConnectionString { get; set; }
    public string InterfaceTypeName { get; set; }
    public string ImplementationTypeName { get; set; }
    public string[]? InterfaceTypeNames { get; set; }
    public bool? UseProviderNaming { get; set; }
    public int? CommandTimeout { get; set; }
    public int? PoolSize { get; set; }
    public ServiceLifetime ContextLifetime { get; set; } = ServiceLifetime.Scoped;
    public ServiceLifetime OptionsLifetime { get; set; } = ServiceLifetime.Scoped;
}
