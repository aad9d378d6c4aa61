/*
 * Extends the SQL Server migrations history table with a nullable binary Snapshot column and reads
 * and writes it. ConfigureTable adds the column to the history entity. Inserts write it for
 * HistoryRowEx rows and fall back to the base script for plain rows. GetUpdateScript gives a
 * template whose placeholders the caller fills. Both applied-migration readers select the column
 * and return HistoryRowEx rows, with a null snapshot where the column is NULL.
 */
using System.Data;

using Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;

namespace Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.Migrations;

public class SqlServerHistoryRepositoryEx : Microsoft.EntityFrameworkCore.SqlServer.Migrations.Internal.SqlServerHistoryRepository, IHistoryRepositoryEx
{
    public SqlServerHistoryRepositoryEx(HistoryRepositoryDependencies dependencies)
        : base(dependencies)
    {
    }

    protected override void ConfigureTable(EntityTypeBuilder<HistoryRow> history)
    {
        base.ConfigureTable(history);
        // A shadow property, since HistoryRow has no member for it; as a byte array it maps to a
        // nullable column.
        history.Property<byte[]>("Snapshot");
    }

    public override string GetInsertScript(HistoryRow row)
    {
        // Rows carrying a snapshot get the three-column insert; plain rows get the base two-column
        // insert with no Snapshot value.
        if (row is HistoryRowEx rowEx)
        {
            return GetInsertScript(rowEx);
        }

        return base.GetInsertScript(row);
    }

    public string GetUpdateScript()
    {
        // Doubled braces in the interpolated string emit literal {0} and {1}, so the result is a
        // format template, e.g. UPDATE [schema].[table] SET [Snapshot] = {0} WHERE [MigrationId] =
        // {1}; where the caller supplies the already-formatted snapshot literal and migration id.
        return $"UPDATE {SqlGenerationHelper.DelimitIdentifier(TableName, TableSchema)} SET {SqlGenerationHelper.DelimitIdentifier("Snapshot")} = {{0}} WHERE {SqlGenerationHelper.DelimitIdentifier(MigrationIdColumnName)} = {{1}}{SqlGenerationHelper.StatementTerminator}{Environment.NewLine}";
    }

    protected virtual string GetInsertScript(HistoryRowEx row)
    {
        // Literals come from the provider's type mappings, so strings are quoted and escaped the
        // SQL Server way, and a null Snapshot becomes NULL.
        var stringTypeMapping = Dependencies.TypeMappingSource.GetMapping(typeof(string));
        var byteArrayTypeMapping = Dependencies.TypeMappingSource.GetMapping(typeof(byte[]));

        return $"INSERT INTO {SqlGenerationHelper.DelimitIdentifier(TableName, TableSchema)} ({SqlGenerationHelper.DelimitIdentifier(MigrationIdColumnName)}, {SqlGenerationHelper.DelimitIdentifier(ProductVersionColumnName)}, {SqlGenerationHelper.DelimitIdentifier("Snapshot")}){Environment.NewLine}"
            + $"VALUES ({stringTypeMapping.GenerateSqlLiteral(row.MigrationId)}, {stringTypeMapping.GenerateSqlLiteral(row.ProductVersion)}, {byteArrayTypeMapping.GenerateSqlLiteral(row.Snapshot)}){SqlGenerationHelper.StatementTerminator}{Environment.NewLine}";
    }

    protected override string GetAppliedMigrationsSql
    {
        get
        {
            // Column order here must match the ordinals 0, 1 and 2 read in both
            // GetAppliedMigrations methods; rows come back sorted by migration id.
            return
                 $"""
                 SELECT {SqlGenerationHelper.DelimitIdentifier(MigrationIdColumnName)}, 
                     {SqlGenerationHelper.DelimitIdentifier(ProductVersionColumnName)},
                     {SqlGenerationHelper.DelimitIdentifier("Snapshot")}
                 FROM {SqlGenerationHelper.DelimitIdentifier(TableName, TableSchema)}
                 ORDER BY {SqlGenerationHelper.DelimitIdentifier(MigrationIdColumnName)}{SqlGenerationHelper.StatementTerminator}
                 """;
        }
    }

    /// <summary>
    /// The return type narrows to HistoryRowEx; when the history table does not exist yet, the list
    /// is empty rather than an error.
    /// </summary>
    public override IReadOnlyList<HistoryRowEx> GetAppliedMigrations()
    {
        var rows = new List<HistoryRowEx>();
        if (Exists())
        {
            using var reader = Dependencies.RawSqlCommandBuilder.Build(GetAppliedMigrationsSql).ExecuteReader(
                new RelationalCommandParameterObject(
                    Dependencies.Connection,
                    null,
                    null,
                    Dependencies.CurrentContext.Context,
                    Dependencies.CommandLogger));

            while (reader.Read())
            {
                // Rows written without a snapshot yield null through the IsDBNull check instead of
                // failing the byte array cast.
                rows.Add(new HistoryRowEx(
                    reader.DbDataReader.GetString(0),
                    reader.DbDataReader.GetString(1),
                    reader.DbDataReader.IsDBNull(2) ? null : (byte[])reader.DbDataReader[2]!));
            }
        }

        return rows;
    }

    /// <summary>
    /// Mirrors the synchronous reader; the list is typed HistoryRow to match the base signature,
    /// but every element is a HistoryRowEx.
    /// </summary>
    public override async Task<IReadOnlyList<HistoryRow>> GetAppliedMigrationsAsync(
        CancellationToken cancellationToken = default)
    {
        var rows = new List<HistoryRow>();
        if (await ExistsAsync(cancellationToken).ConfigureAwait(false))
        {
            await using var reader = await Dependencies.RawSqlCommandBuilder.Build(GetAppliedMigrationsSql).ExecuteReaderAsync(
                new RelationalCommandParameterObject(
                    Dependencies.Connection,
                    null,
                    null,
                    Dependencies.CurrentContext.Context,
                    Dependencies.CommandLogger),
                cancellationToken).ConfigureAwait(false);

            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                rows.Add(new HistoryRowEx(
                    reader.DbDataReader.GetString(0),
                    reader.DbDataReader.GetString(1),
                    reader.DbDataReader.IsDBNull(2) ? null : (byte[])reader.DbDataReader[2]!));
            }
        }
        return rows;
    }
}
