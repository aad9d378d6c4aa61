/*
 * Resolves the class type that corresponds to an interface type.
 */
using System;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Query;

public interface IClassTypeProvider
{
    Type GetClassType(Type interfaceType);
}
