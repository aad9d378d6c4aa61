/*
 * Creates a service provider for reverse engineering.
 */
using System;
using Microsoft.EntityFrameworkCore.Scaffolding;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Scaffolding;

public interface IReverseEngineerServiceProviderFactory
{
    IServiceProvider Create();
}
