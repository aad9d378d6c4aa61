using System.Data.Common;

namespace Briraria.Platform.Storage.Blob.BlobUris;

/// <summary>How a blob column holds its data.</summary>
public enum BlobType
{
    Blob,
    Clob,
    Xml,
    Json,
}

/// <summary>Where blob data lives.</summary>
public abstract class BlobUri
{
    /// <summary>Saving inserts a new row (or file) instead of updating the existing one.</summary>
    public bool CreateNewOnSave { get; set; }
}

/// <summary>A data column of a table row, found by its primary key, read and written on the given connection and transaction.</summary>
public class DbUri(string tableName, string dataColumn, string dataColumnType, string[] pkColumns, object[] keyValues, BlobType blobType, string tableSchema)
    : BlobUri
{
    public string TableName { get; } = tableName;
    public string DataColumn { get; } = dataColumn;
    public string DataColumnType { get; } = dataColumnType;
    public string[] PkColumns { get; } = pkColumns;
    public object[] KeyValues { get; } = keyValues;
    public BlobType BlobType { get; } = blobType;
    public string TableSchema { get; } = tableSchema;
    public DbConnection Connection { get; set; }
    public DbTransaction Transaction { get; set; }
}

/// <summary>A file.</summary>
public class FileSystemUri(string path) : BlobUri
{
    public string Path { get; } = path;
}

/// <summary>An HTTP resource: read with GET, written with PUT.</summary>
public class HttpWebUri(Uri uri) : BlobUri
{
    public Uri Uri { get; } = uri;
}
