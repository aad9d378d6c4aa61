/*
 * Builds pooled DataTables with one column per property of T whose name starts with "Item", for
 * use as table-valued parameter rows. Return empties the rows but keeps the columns, so the pool
 * can reuse each table with the same shape.
 */
using System.Data;
using System.Reflection;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Microsoft.Extensions.ObjectPool;

namespace Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.TvpOperations;

internal sealed class SqlServerPooledDataTablePolicy<T> : IPooledObjectPolicy<DataTable>
    where T : class, IKeyRecord
{
    public DataTable Create()
    {
        var dataTable = new DataTable();
        foreach (var propertyInfo in typeof(T).GetProperties().Where(p => p.Name.StartsWith("Item")))
        {
            // Columns allow nulls, so a null property value can be stored as DBNull.
            dataTable.Columns.Add(propertyInfo.Name,propertyInfo.PropertyType).AllowDBNull = true;    
        }
        return dataTable;
    }

    public bool Return(DataTable obj)
    {
        obj.Clear();
        return true;
    }
}
