/*
 * Reads and writes the compressed model snapshot kept with the migrations history. Reading takes
 * the last applied history row; writing runs the repository's update script for one migration id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;


internal static class HistoryRepositoryExtensions
{
    internal static async Task<string> ReadSnapshotSourceAsync(this IHistoryRepository historyRepository, CancellationToken cancellationToken)
    {
        var appliedMigrations = await historyRepository.GetAppliedMigrationsAsync(cancellationToken);
        // If there are no rows, or the last row is not a HistoryRowEx, a null byte array is passed
        // to DecompressSnapshotSource.
        var snapshot = appliedMigrations.LastOrDefault() as HistoryRowEx; 

        return (snapshot?.Snapshot).DecompressSnapshotSource();
    }

    internal static async Task WriteSnapshotSourceAsync(this IHistoryRepository historyRepository, DbContext context,string snapshotSource, string migrationId, CancellationToken cancellationToken)
    {
      
        var compressedString = snapshotSource.CompressSnapshotSource();
        var updateScript = ((IHistoryRepositoryEx)historyRepository).GetUpdateScript();
        // Parameters are positional: the script's first placeholder gets the compressed snapshot
        // and the second gets the migration id.
        await context.Database.ExecuteSqlRawAsync(updateScript, new object[] { compressedString, migrationId }, cancellationToken);

    }
}
