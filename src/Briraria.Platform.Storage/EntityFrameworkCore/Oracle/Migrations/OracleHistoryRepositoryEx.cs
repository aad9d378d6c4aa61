/*
 * Adds a BLOB "Snapshot" column to the Oracle migrations history table, and reads and writes it.
 * Rows of type HistoryRowEx are inserted by a PL/SQL block. The block builds a temporary BLOB from
 * hex chunks with DBMS_LOB.APPEND, then inserts the row using that variable. Other rows use the
 * base insert script. GetUpdateScript returns a format string whose {0} and {1} a caller fills
 * with the snapshot value and the migration id. Both read paths select id, product version and
 * snapshot in that column order and wrap each row in a HistoryRowEx.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;

using Oracle.EntityFrameworkCore.Migrations.Internal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Briraria.Platform.Common.Extensions;
using System;
using Briraria.Platform.Storage.EntityFrameworkCore.Migrations;
using System.Data.Common;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.Migrations
{
  /// <summary>
  ///   this code is necessary because the original implementation created a LOB locator, 
  ///   which is unable to process the whole snapshot upon insertion
  ///   we use a temporary LOB and then call an SP to create the locator for us
  /// </summary>
  public class OracleHistoryRepositoryEx : OracleHistoryRepository, IHistoryRepositoryEx
  {
    public OracleHistoryRepositoryEx(HistoryRepositoryDependencies dependencies)
      : base(dependencies)
    {
    }

    protected override void ConfigureTable(EntityTypeBuilder<HistoryRow> history)
    {
      base.ConfigureTable(history);

      // Declaring the column as BLOB is what lets the readers below cast column 2 straight to
      // byte[].
      history.Property<byte[]>("Snapshot").HasColumnType("BLOB");
    }

    public override string GetInsertScript(HistoryRow row)
    {
      // Only HistoryRowEx carries a snapshot, so only it is routed to the PL/SQL overload. A plain
      // HistoryRow gets the base script unchanged.
      if (row is HistoryRowEx rowEx)
        return GetInsertScript(rowEx);

      return base.GetInsertScript(row);
    }

    public string GetUpdateScript()
    {
      StringBuilder stringBuilder = new StringBuilder();

      // {0} and {1} are left as literal placeholders, so the result must go through string
      // formatting before it is executed. Passing it to SQL as-is would send the braces to Oracle.
      stringBuilder.Append("UPDATE ")
                   .Append(SqlGenerationHelper.DelimitIdentifier(TableName, TableSchema))
                   .Append(" SET ")
                   .Append(SqlGenerationHelper.DelimitIdentifier("Snapshot"))
                   .Append(" = {0}")
                   .Append(" WHERE ")
                   .Append(SqlGenerationHelper.DelimitIdentifier(MigrationIdColumnName))
                   .Append(" = {1}")
                   .AppendLine(SqlGenerationHelper.StatementTerminator);

      return stringBuilder.ToString();
    }

    protected virtual string GetInsertScript(HistoryRowEx row)
    {
      var stringTypeMapping = Dependencies.TypeMappingSource.GetMapping(typeof(string));
      var byteArrayTypeMapping = Dependencies.TypeMappingSource.GetMapping(typeof(byte[]));

      // A null snapshot is treated as an empty array. Hex encoding doubles the length: a 3000-byte
      // snapshot becomes a 6000-character string.
      string snapshotLiteral = Convert.ToHexString(row.Snapshot ?? []);
      // Each piece returned by Split(2000) becomes its own HEXTORAW conversion appended to the
      // BLOB variable. This keeps every literal in the script bounded, instead of one literal the
      // size of the whole snapshot.
      IEnumerable<string> snapshotLiteralParts = snapshotLiteral.Split(2000).Select(s => "DBMS_LOB.APPEND(snapshot, HEXTORAW('" + s + "'));");
      string snapshotLiteralPartsSql = String.Join("\n", snapshotLiteralParts);

      StringBuilder insertSnapshotStringBuilder = new StringBuilder();

      // The VALUES clause refers to the PL/SQL variable snapshot rather than to a literal. Id and
      // product version are rendered as SQL string literals by the string type mapping.
      insertSnapshotStringBuilder.Append("INSERT INTO ")
                                 .Append(SqlGenerationHelper.DelimitIdentifier(TableName, TableSchema))
                                 .Append(" (")
                                 .Append(SqlGenerationHelper.DelimitIdentifier(MigrationIdColumnName))
                                 .Append(", ")
                                 .Append(SqlGenerationHelper.DelimitIdentifier(ProductVersionColumnName))
                                 .Append(", ")
                                 .Append(SqlGenerationHelper.DelimitIdentifier("Snapshot"))
                                 .AppendLine(")")
                                 .Append("VALUES (")
                                 .Append(stringTypeMapping.GenerateSqlLiteral(row.MigrationId))
                                 .Append(", ")
                                 .Append(stringTypeMapping.GenerateSqlLiteral(row.ProductVersion))
                                 .Append(", ")
                                 .Append("snapshot")
                                 .Append(")")
                                 .AppendLine(SqlGenerationHelper.StatementTerminator);

      StringBuilder resultStringBuilder = new StringBuilder();

      // The order inside the block matters. CREATETEMPORARY must run before any APPEND, and the
      // INSERT must come after every APPEND so that the row receives the complete snapshot.
      resultStringBuilder.Append($@"DECLARE
    snapshot BLOB;
BEGIN
   DBMS_LOB.CREATETEMPORARY(snapshot, true);

   {snapshotLiteralPartsSql}

   {insertSnapshotStringBuilder}

END;");

      return resultStringBuilder.ToString();
    }

    protected override string GetAppliedMigrationsSql
    {
      get
      {
        StringBuilder stringBuilder = new StringBuilder();

        // The readers address columns by ordinal (0 id, 1 product version, 2 snapshot), so this
        // column order must not change.
        stringBuilder.Append("SELECT ")
                     .Append(SqlGenerationHelper.DelimitIdentifier(MigrationIdColumnName))
                     .Append(", ")
                     .AppendLine(SqlGenerationHelper.DelimitIdentifier(ProductVersionColumnName))
                     .Append(", ")
                     .AppendLine(SqlGenerationHelper.DelimitIdentifier("Snapshot"))
                     .Append("FROM ")
                     .AppendLine(SqlGenerationHelper.DelimitIdentifier(TableName, TableSchema))
                     .Append("ORDER BY ")
                     .Append(SqlGenerationHelper.DelimitIdentifier(MigrationIdColumnName))
                     .Append(SqlGenerationHelper.StatementTerminator);

        return stringBuilder.ToString();
      }
    }

    /// <summary>
    /// Returns an empty list when the history table does not exist. Otherwise it returns one
    /// HistoryRowEx per row, in migration-id order.
    /// </summary>
    public override IReadOnlyList<HistoryRowEx> GetAppliedMigrations()
    {
      List<HistoryRowEx> rows = new List<HistoryRowEx>();

      if (Exists())
      {
        // The raw command runs with no parameter values, on the current connection and context,
        // and uses the command logger. The using block below disposes the reader.
        RelationalDataReader reader = Dependencies.RawSqlCommandBuilder.Build(GetAppliedMigrationsSql)
                                                  .ExecuteReader(new RelationalCommandParameterObject(Dependencies.Connection,
                                                                                                       null,
                                                                                                       null,
                                                                                                       Dependencies.CurrentContext.Context,
                                                                                                       Dependencies.CommandLogger));

        using (reader)
        {
          while (reader.Read())
          {
            // A database NULL in the snapshot column stays null instead of becoming an empty
            // array.
            rows.Add(new HistoryRowEx(reader.DbDataReader.GetString(0),
                                     reader.DbDataReader.GetString(1),
                                     reader.DbDataReader.IsDBNull(2)
                                       ? null
                                       : (byte[])reader.DbDataReader[2]));
          }
        }
      }

      return rows;
    }

    /// <summary>
    /// Mirrors the synchronous version, but the list is typed as HistoryRow. Callers must cast an
    /// element to HistoryRowEx to reach its snapshot.
    /// </summary>
    public override async Task<IReadOnlyList<HistoryRow>> GetAppliedMigrationsAsync(CancellationToken cancellationToken = default)
    {
      List<HistoryRow> rows = new List<HistoryRow>();

      if (await ExistsAsync(cancellationToken).ConfigureAwait(false))
      {
        RelationalDataReader reader = await Dependencies.RawSqlCommandBuilder.Build(GetAppliedMigrationsSql)
                                                        .ExecuteReaderAsync(new RelationalCommandParameterObject(Dependencies.Connection,
                                                                                                                 null,
                                                                                                                 null,
                                                                                                                 Dependencies.CurrentContext.Context,
                                                                                                                 Dependencies.CommandLogger),
                                                                           cancellationToken).ConfigureAwait(false);

        await using (reader)
        {
          while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
          {
            rows.Add(new HistoryRowEx(reader.DbDataReader.GetString(0),
                                     reader.DbDataReader.GetString(1),
                                     reader.DbDataReader.IsDBNull(2)
                                       ? null
                                       : (byte[])reader.DbDataReader[2]));
          }
        }
      }

      return rows;
    }
  }
}
