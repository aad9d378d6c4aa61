namespace Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.TvpOperations;

public enum SqlServerTvpType
{
    //Useful links:
    //Passing a List<int> .NET object to a Stored Procedure in SQL:
    //https://www.codeproject.com/Articles/411467/Passing-a-List-int-NET-object-to-a-Stored-Procedu

    //Table-Valued Parameters in ADO .NET and .NET Framework 4.5 and above:
    //https://docs.microsoft.com/en-us/dotnet/framework/data/adonet/sql/table-valued-parameters

    //Конвертация между сущностями и типами TVP:
    //https://stackoverflow.com/questions/20118826/DataTable-to-IEnumerable
    //https://stackoverflow.com/questions/18497856/Datatable-to-list-of-list-of-object
    //https://stackoverflow.com/questions/10237481/converting-datarow-to-object
    //https://stackoverflow.com/questions/8813595/Datatable-to-poco-auto-mapping-c-sharp-generics
    //https://stackoverflow.com/questions/12962610/Datatable-to-be-converted-generic-to-list
    //https://stackoverflow.com/questions/11879871/how-do-i-convert-datarow-to-a-class
    //https://stackoverflow.com/questions/2919966/How-to-convert-Datatable-to-liststring

    //Ускорение конвертации в сущности
    //https://stackoverflow.com/questions/10060136/quickest-way-to-convert-a-datatable-to-a-strongly-typed-list

    //Сериализация/десериализация объектов:
    //https://stackoverflow.com/questions/2486860/c-sharp-deserialize-json-into-strongly-typed-object
    //https://stackoverflow.com/questions/4932046/serializing-a-datatable-into-xml-in-c-sharp
    //https://stackoverflow.com/questions/1104161/how-to-serialize-a-generic-object-into-xml/1104261
    //https://stackoverflow.com/questions/4067958/can-we-serialize-any-random-object-in-json/4069888

    //Конвертация между сущностями и типами TVP avoid:
    //https://entityframework.net/sql-table-valued-parameter-entityframework-decimal

    //Конвертация между сущностями и типами TVP:
    //https://productivity.bi/creating-bulk-operations-on-the-sqlserver-side/

    //Конвертация mssql vs pgsql:
    //https://stackoverflow.com/questions/30072007/load-record-array-column-using-entity-framework
    //https://stackoverflow.com/questions/674891/how-to-pass-a-table-value-parameter-from-ado-net-code-to-function-stored-in-ide
    //https://www.codeproject.com/tips/39674/Passing-a-Table-Value-Parameter-to-a-Stored-Proced

    [Obsolete("Используйте DataReader вместо DataTable. Значение DataTable оставлено исключительно для сравнения производительности.")]
    DataTable,
    DataReader,
    [Obsolete("Используйте DataReader вместо PooledDataTable. Значение PooledDataTable оставлено исключительно для сравнения производительности.")]
    PooledDataTable,
}
