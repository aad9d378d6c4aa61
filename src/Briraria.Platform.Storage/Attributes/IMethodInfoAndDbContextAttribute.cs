/*
 * Exposes a declaring type and method name, paired with the DbContext type they go with.
 */
using Microsoft.EntityFrameworkCore;
using System;

namespace Briraria.Platform.Storage.Attributes;

public interface IMethodInfoAndDbContextAttribute
{
	Type DeclaringType { get; }
	string MethodName { get; }
	Type DbContextType { get; }
}
