/*
 * Defines a nested EF Core logger category named from its own type.
 */
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Briraria.Platform.Storage.EntityFrameworkCore;

public class LoggerCategories
{
    public class AutoMigration : LoggerCategory<AutoMigration>
    {
    }
}
