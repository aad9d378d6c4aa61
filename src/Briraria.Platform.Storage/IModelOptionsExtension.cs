/*
 * Holds model-configuration options: a ModelBuilder callback, two customizer types and a nullable
 * provider-naming flag.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.Storage;

public interface IModelOptionsExtension
{
    Action<ModelBuilder> ModelAction { get; }
    Type ConstraintNameCustomizer { get; }
    Type NameCustomizer { get; }
    bool? UseProviderNaming { get; }
}
