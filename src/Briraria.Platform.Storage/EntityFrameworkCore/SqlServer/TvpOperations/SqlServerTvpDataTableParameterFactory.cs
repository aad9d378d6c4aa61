/*
 * Creates a structured SqlParameter backed by a new DataTable that is filled from the records on
 * each call, with no pooling or disposal involved. Columns are T's public properties whose names
 * start with "Item", in the order GetProperties returns them, and each column accepts nulls.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;
using Microsoft.Data.SqlClient;

namespace Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.TvpOperations;

public class SqlServerTvpDataTableParameterFactory : ITvpParameterFactory
{
    /// <inheritdoc />
    public DbParameter Create<T>(IEnumerable<T> enumerable, string name) where T : class, IKeyRecord
    {
        var tvpName = $"dbo.{typeof(T).GetTvpArrayTypeName()}";
        var table = new DataTable();
        var infos = typeof(T).GetProperties().Where(p => p.Name.StartsWith("Item")).ToArray();
        foreach (var info in infos)
        {
            table.Columns.Add(info.Name, info.PropertyType).AllowDBNull = true;
        }
        
        table.BeginLoadData();
        foreach (var item in enumerable)
        {
            var dataRow = table.NewRow();
            // Values are placed by position, so the record's i-th value lands in the i-th Item
            // column; a record of Length 2 fills columns 0 and 1.
            for (var i = 0; i < item.Length; i++)
            {
                dataRow.SetField(i, item.GetValue(i));
            }
            table.Rows.Add(dataRow);
        }
        return new SqlParameter()
        {
            ParameterName = name,
            Value = table,
            TypeName = tvpName,
            SqlDbType = SqlDbType.Structured,
            Direction = ParameterDirection.Input,
        };
    }
}
