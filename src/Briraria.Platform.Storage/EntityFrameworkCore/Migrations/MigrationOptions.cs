/*
 * Holds five settable strings with no defaults or checks, so each stays null until assigned.
 */
namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public class MigrationOptions
{
    public string Name { get; set; }
    public string CodeFolder { get; set; }
    public string SubNamespace { get; set; }
    public string AssemblyName { get; set; }
    public string AssemblyPath { get; set; }
}
