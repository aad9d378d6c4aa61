/*
 * A history row that carries a snapshot as bytes alongside the migration id and product version;
 * the snapshot may be null.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public class HistoryRowEx : HistoryRow
{
    #region ctor

    public HistoryRowEx(string migrationId, string productVersion,byte[]? snapshot)
        : base(migrationId, productVersion)
    {
        Snapshot = snapshot;
    }
    public Byte[]? Snapshot { get; }
    #endregion
}
