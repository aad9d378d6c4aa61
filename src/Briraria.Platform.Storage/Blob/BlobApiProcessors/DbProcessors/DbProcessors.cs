/*
 * Builds SELECT, INSERT and UPDATE text for one data column of a row named by its primary key, and
 * runs it on the connection and transaction that the DbUri carries. Subclasses supply only
 * identifier quoting, the parameter prefix and, for PostgreSQL, a cast of the data value. Key
 * parameters are named k0, k1 … by key column position in both the SQL builders and CreateCommand,
 * so the two must stay in step.
 */
using System.Data.Common;
using System.Text;
using Briraria.Platform.Storage.Blob.BlobUris;

namespace Briraria.Platform.Storage.Blob.BlobApiProcessors.DbProcessors;

/// <summary>
/// Reads and writes the data column of a row found by its primary key, on the URI's connection and transaction;
/// text types (Clob, Xml, Json) travel as UTF-8.
/// </summary>
public abstract class BlobApiDbProcessor : BlobApiProcessor<DbUri>
{
    protected abstract string Quote(string identifier);

    protected abstract string Parameter(string name);

    /// <summary>
    /// Without a schema the quoted table name stands alone; with one it is qualified, e.g.
    /// [dbo].[Docs] on SQL Server.
    /// </summary>
    private string Table(DbUri uri) => string.IsNullOrEmpty(uri.TableSchema) ? Quote(uri.TableName) : Quote(uri.TableSchema) + "." + Quote(uri.TableName);

    private string KeyCondition(DbUri uri) =>
        string.Join(" AND ", uri.PkColumns.Select((c, i) => $"{Quote(c)} = {Parameter("k" + i)}"));

    private string LoadSql(DbUri uri) => $"SELECT {Quote(uri.DataColumn)} FROM {Table(uri)} WHERE {KeyCondition(uri)}";

    /// <summary>The value written to the data column: the data parameter.</summary>
    protected virtual string DataValue(DbUri uri) => Parameter("data");

    private string SaveSql(DbUri uri) => uri.CreateNewOnSave
        ? $"INSERT INTO {Table(uri)} ({string.Join(", ", uri.PkColumns.Append(uri.DataColumn).Select(Quote))}) " +
          $"VALUES ({string.Join(", ", uri.PkColumns.Select((_, i) => Parameter("k" + i)).Append(DataValue(uri)))})"
        : $"UPDATE {Table(uri)} SET {Quote(uri.DataColumn)} = {DataValue(uri)} WHERE {KeyCondition(uri)}";

    public override async Task<Stream> LoadAsync(DbUri uri, CancellationToken cancellationToken)
    {
        // In finally only a connection opened here is closed, so a caller's open connection and
        // its transaction are left as they were.
        var opened = await OpenAsync(uri, cancellationToken);
        object? value;
        try
        {
            await using var command = CreateCommand(uri, LoadSql(uri));
            value = await command.ExecuteScalarAsync(cancellationToken);
        }
        finally
        {
            if (opened) await uri.Connection.CloseAsync();
        }
        // A null or DBNull result, as when no row matches, yields an empty stream; text columns
        // come back as their UTF-8 bytes.
        return new MemoryStream(value switch
        {
            byte[] bytes => bytes,
            string text => Encoding.UTF8.GetBytes(text),
            _ => [],
        });
    }

    public override async Task SaveAsync(DbUri uri, Stream stream, CancellationToken cancellationToken)
    {
        // The whole input is buffered first because the parameter value is a byte array for Blob
        // and a UTF-8 decoded string for the text types.
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, cancellationToken);
        await using var command = CreateCommand(uri, SaveSql(uri));
        var data = command.CreateParameter();
        data.ParameterName = Parameter("data");
        data.Value = uri.BlobType == BlobType.Blob ? buffer.ToArray() : Encoding.UTF8.GetString(buffer.ToArray());
        command.Parameters.Add(data);
        var opened = await OpenAsync(uri, cancellationToken);
        try
        {
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            if (opened) await uri.Connection.CloseAsync();
        }
    }

    /// <summary>Opens the URI's connection when it is closed; true when it was opened here.</summary>
    private static async Task<bool> OpenAsync(DbUri uri, CancellationToken cancellationToken)
    {
        if (uri.Connection.State == System.Data.ConnectionState.Open) return false;
        await uri.Connection.OpenAsync(cancellationToken);
        return true;
    }

    private DbCommand CreateCommand(DbUri uri, string sql)
    {
        var command = uri.Connection.CreateCommand();
        command.Transaction = uri.Transaction;
        command.CommandText = sql;
        for (var i = 0; i < uri.PkColumns.Length; i++)
        {
            var key = command.CreateParameter();
            key.ParameterName = Parameter("k" + i);
            // KeyValues is read by the same index as PkColumns, so it needs at least as many
            // entries.
            key.Value = uri.KeyValues[i];
            command.Parameters.Add(key);
        }
        return command;
    }
}

public class BlobApiNpgsqlProcessor : BlobApiDbProcessor
{
    /// <summary>
    /// PostgreSQL and Oracle both quote identifiers with double quotes; they differ in the
    /// parameter prefix, @ here and : for Oracle.
    /// </summary>
    protected override string Quote(string identifier) => $"\"{identifier}\"";
    protected override string Parameter(string name) => "@" + name;

    /// <summary>A json or xml column takes no text parameter: the text is cast to the column's type.</summary>
    protected override string DataValue(DbUri uri) =>
        uri.BlobType is BlobType.Json or BlobType.Xml ? $"CAST({Parameter("data")} AS {uri.DataColumnType})" : base.DataValue(uri);
}

public class BlobApiOracleProcessor : BlobApiDbProcessor
{
    protected override string Quote(string identifier) => $"\"{identifier}\"";
    protected override string Parameter(string name) => ":" + name;
}

public class BlobApiSqlProcessor : BlobApiDbProcessor
{
    protected override string Quote(string identifier) => $"[{identifier}]";
    protected override string Parameter(string name) => "@" + name;
}
