using Briraria.Platform.Migrations.Abstractions;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations.Exceptions;

/// <summary>An automatic migration that was not carried out; <see cref="Result"/> is what the executor reports.</summary>
public class MigrationException(string message) : Exception(message)
{
    public MigrationResult Result { get; init; } = MigrationResult.SkipCurrent;
}

/// <summary>Static migrations were added after automatic ones had been applied.</summary>
public class AssemblyMigrationsPendingException(string message) : MigrationException(message);

/// <summary>The snapshot of the last automatic migration could not be read from the database.</summary>
public class NoSnapshotFoundException(string message) : MigrationException(message);

/// <summary>The migration would lose data and destructive changes are not allowed.</summary>
public class DestructiveChangesNotAllowedException(string message) : MigrationException(message);
