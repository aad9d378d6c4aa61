/*
 * Adjusts names in two ways: across a model builder for a given DbContext, and for a single name
 * under a provider type, returning the adjusted name.
 */
using Briraria.Platform.Metadata;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Briraria.Platform.Common;
using IModelFinalizingConvention = Microsoft.EntityFrameworkCore.Metadata.Conventions.IModelFinalizingConvention;
using IReadOnlyProperty = Microsoft.EntityFrameworkCore.Metadata.IReadOnlyProperty;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure;

public interface INameCustomizer
{
    void Customize(ModelBuilder modelBuilder, DbContext context);
    string Customize(HbmProviderType providerType, string name);
}
