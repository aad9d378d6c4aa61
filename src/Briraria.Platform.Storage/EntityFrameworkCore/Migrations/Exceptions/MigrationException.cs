using Briraria.Platform.Migrations.Abstractions;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations.Exceptions
{
    /// <summary>An automatic migration that was not carried out; <see cref="Result"/> is what the executor reports.</summary>
    public class MigrationException : Exception
    {
        public MigrationException(string message)
            : base(message)
        {
        }

        public MigrationResult Result { get; } = MigrationResult.SkipCurrent;
    }

    /// <summary>Static migrations were added after automatic ones had been applied.</summary>
    public class AssemblyMigrationsPendingException : MigrationException
    {
        public AssemblyMigrationsPendingException(string message)
            : base(message)
        {
        }
    }

    /// <summary>The snapshot of the last automatic migration could not be read from the database.</summary>
    public class NoSnapshotFoundException : MigrationException
    {
        public NoSnapshotFoundException(string message)
            : base(message)
        {
        }
    }

    /// <summary>The migration would lose data and destructive changes are not allowed.</summary>
    public class DestructiveChangesNotAllowedException : MigrationException
    {
        public DestructiveChangesNotAllowedException(string message)
            : base(message)
        {
        }
    }
}
