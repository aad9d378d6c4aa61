/*
 * Extends the PostgreSQL migrations history table with a nullable byte-array Snapshot column and
 * keeps every SQL it writes or reads in step with that column. ConfigureTable adds the column to
 * the table model, the insert script writes it when the row is a HistoryRowEx, and the
 * applied-migrations query reads it as the third column. Both read methods first check Exists,
 * then run the query and turn a missing-table or missing-database error into an empty result.
 * GetUpdateScript yields a template for later changing the snapshot of one migration.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Platform.Storage.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql.EntityFrameworkCore.PostgreSQL.Migrations.Internal;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.Migrations;

public class NpgsqlHistoryRepositoryEx : NpgsqlHistoryRepository, IHistoryRepositoryEx
{
   public NpgsqlHistoryRepositoryEx(HistoryRepositoryDependencies dependencies)
      : base(dependencies) { }

   protected override void ConfigureTable(EntityTypeBuilder<HistoryRow> history)
   {
      base.ConfigureTable(history);

      // This is a shadow property whose column name comes from HistoryRowEx.Snapshot, and it must
      // match the literal "Snapshot" used in the scripts below.
      history.Property<byte[]?>(nameof(HistoryRowEx.Snapshot));
   }

   public override string GetInsertScript(HistoryRow row)
   {
      // Rows of the extended type go to the overload that also writes Snapshot; plain rows get the
      // base script without it.
      if (row is HistoryRowEx rowEx)
      {
         return GetInsertScript(rowEx);
      }

      return base.GetInsertScript(row);
   }

   /// <summary>
   /// Returns a template, not runnable SQL: {0} stands for the snapshot value and {1} for the
   /// migration id, and the caller must fill both with SQL literals before executing it.
   /// </summary>
   public string GetUpdateScript()
   {
      return new StringBuilder()
             .Append("UPDATE ")
             .Append(SqlGenerationHelper.DelimitIdentifier(TableName, TableSchema))
             .Append(" SET ")
             .Append(SqlGenerationHelper.DelimitIdentifier("Snapshot"))
             .Append(" = {0}")
             .Append(" WHERE ")
             .Append(SqlGenerationHelper.DelimitIdentifier(MigrationIdColumnName))
             .Append(" = {1}")
             .AppendLine(SqlGenerationHelper.StatementTerminator)
             .ToString();
   }

   protected virtual string GetInsertScript(HistoryRowEx row)
   {
      // Values are turned into SQL literals by the provider's type mappings rather than sent as
      // parameters, so a null Snapshot becomes NULL in the statement.
      var stringMapping = Dependencies.TypeMappingSource.GetMapping(typeof(string));
      var bytesMapping = Dependencies.TypeMappingSource.GetMapping(typeof(byte[]));

      return new StringBuilder().Append("INSERT INTO ")
                                .Append(SqlGenerationHelper.DelimitIdentifier(TableName, TableSchema))
                                .Append(" (")
                                .Append(SqlGenerationHelper.DelimitIdentifier(MigrationIdColumnName))
                                .Append(", ")
                                .Append(SqlGenerationHelper.DelimitIdentifier(ProductVersionColumnName))
                                .Append(", ")
                                .Append(SqlGenerationHelper.DelimitIdentifier("Snapshot"))
                                .AppendLine(")")
                                .Append("VALUES (")
                                .Append(stringMapping.GenerateSqlLiteral(row.MigrationId))
                                .Append(", ")
                                .Append(stringMapping.GenerateSqlLiteral(row.ProductVersion))
                                .Append(", ")
                                .Append(bytesMapping.GenerateSqlLiteral(row.Snapshot))
                                .Append(")")
                                .AppendLine(SqlGenerationHelper.StatementTerminator)
                                .ToString();
   }

   protected override string GetAppliedMigrationsSql
   {
      get
      {
         // The column order here fixes the reader ordinals used below: 0 is the migration id, 1
         // the product version and 2 the snapshot. The line breaks from AppendLine are only
         // whitespace inside the statement.
         return new StringBuilder()
                .Append("SELECT ")
                .Append(SqlGenerationHelper.DelimitIdentifier(MigrationIdColumnName))
                .Append(", ")
                .AppendLine(SqlGenerationHelper.DelimitIdentifier(ProductVersionColumnName))
                .Append(", ")
                .AppendLine(SqlGenerationHelper.DelimitIdentifier(nameof(HistoryRowEx.Snapshot)))
                .Append("FROM ")
                .AppendLine(SqlGenerationHelper.DelimitIdentifier(TableName, TableSchema))
                .Append("ORDER BY ")
                .Append(SqlGenerationHelper.DelimitIdentifier(MigrationIdColumnName))
                .Append(SqlGenerationHelper.StatementTerminator)
                .ToString();
      }
   }

   public override IReadOnlyList<HistoryRowEx> GetAppliedMigrations()
   {
      // Returns HistoryRowEx rows through a covariant override; when Exists reports no table, the
      // list stays empty.
      var rows = new List<HistoryRowEx>();

      if (Exists())
      {
         var command = Dependencies.RawSqlCommandBuilder.Build(GetAppliedMigrationsSql);

         // Only the PostgresException cases accepted by IsMissing are swallowed, so a history
         // table or database that is not there yet reads as no applied migrations, while any other
         // error propagates.
         try
         {
         using (var reader = command.ExecuteReader(new RelationalCommandParameterObject(Dependencies.Connection, null, null, Dependencies.CurrentContext.Context, Dependencies.CommandLogger)))
         {
            while (reader.Read())
            {
               var migrationId = reader.DbDataReader.GetString(0);
               var productVersion = reader.DbDataReader.GetString(1);
               // A NULL snapshot column, as in rows written without one, gives a null Snapshot.
               var snapshot = reader.DbDataReader.IsDBNull(2) ? null : (byte[])reader.DbDataReader[2];

               rows.Add(new HistoryRowEx(migrationId, productVersion, snapshot));
            }
         }
         }
         catch (global::Npgsql.PostgresException e) when (IsMissing(e))
         {
         }
      }

      return rows;
   }

   [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
   public override async Task<IReadOnlyList<HistoryRow>> GetAppliedMigrationsAsync(CancellationToken cancellationToken = default)
   {
      // The list is typed as HistoryRow to match the base signature, but each entry is a
      // HistoryRowEx, so callers may downcast to reach Snapshot.
      var rows = new List<HistoryRow>();

      // Follows the same steps as the synchronous version, with the cancellation token passed to
      // the existence check, the query and each read.
      if (await ExistsAsync(cancellationToken).ConfigureAwait(false))
      {
         var command = Dependencies.RawSqlCommandBuilder.Build(GetAppliedMigrationsSql);

         try
         {
         await using (var reader = await command.ExecuteReaderAsync(new RelationalCommandParameterObject(Dependencies.Connection, null, null, Dependencies.CurrentContext.Context, Dependencies.CommandLogger), cancellationToken).ConfigureAwait(false))
         {
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
               var migrationId = reader.DbDataReader.GetString(0);
               var productVersion = reader.DbDataReader.GetString(1);
               var snapshot = reader.DbDataReader.IsDBNull(2) ? null : (byte[])reader.DbDataReader[2];

               rows.Add(new HistoryRowEx(migrationId, productVersion, snapshot));
            }
         }
         }
         catch (global::Npgsql.PostgresException e) when (IsMissing(e))
         {
         }
      }

      return rows;
   }

   // Npgsql 10 reports the history table as existing and learns otherwise from the query: no database or no table yet.
   private static bool IsMissing(global::Npgsql.PostgresException e) =>
      e.SqlState is global::Npgsql.PostgresErrorCodes.UndefinedTable or global::Npgsql.PostgresErrorCodes.InvalidCatalogName;
}
