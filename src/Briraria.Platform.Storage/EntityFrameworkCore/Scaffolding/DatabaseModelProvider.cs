using System.Collections.Concurrent;
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Scaffolding;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Scaffolding;

/// <summary>Reads an EF Core model from a live database.</summary>
public interface IDatabaseModelProvider
{
    IModel GetDatabaseModel(DbConnection connection, string? schema, bool useCache);
}

/// <summary>
/// Reverse-engineers the database of a connection with the provider's design-time services;
/// models are cached per connection string and schema.
/// </summary>
public class DatabaseModelProvider(IReverseEngineerServiceProviderFactory serviceProviderFactory) : IDatabaseModelProvider
{
    private readonly ConcurrentDictionary<(string, string?), IModel> _cache = new();

    public IModel GetDatabaseModel(DbConnection connection, string? schema, bool useCache)
    {
        var key = (connection.ConnectionString, schema);
        if (useCache && _cache.TryGetValue(key, out var cached))
            return cached;

        var services = serviceProviderFactory.Create();
        var databaseModel = services.GetRequiredService<IDatabaseModelFactory>()
            .Create(connection, new DatabaseModelFactoryOptions(schemas: schema is null ? [] : [schema]));
        var model = services.GetRequiredService<IScaffoldingModelFactory>()
            .Create(databaseModel, new ModelReverseEngineerOptions());

        _cache[key] = model;
        return model;
    }
}
