namespace Briraria.Platform.Migrations.Abstractions;

/// <summary>
/// Outcome of an automatic migration.
/// </summary>
public enum MigrationResult
{
    SkipCurrent,
    CreatedNow,
    ExecutedNow,
    MigratedNow,
}
