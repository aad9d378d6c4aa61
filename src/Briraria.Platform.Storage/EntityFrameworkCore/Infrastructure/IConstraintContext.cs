/*
 * Holds named constraints as a string-to-string dictionary.
 */
using System.Collections.Generic;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure;

public interface IConstraintContext
{
    public Dictionary<string, string> Constraints { get; }
}
