namespace Briraria.Platform.Common;

/// <summary>
/// ADO.NET provider of a database; aliases name the same provider.
/// </summary>
public enum DbProviderType
{
    SqlClient,
    SqlServer = SqlClient,
    Npgsql,
    PostgreSql = Npgsql,
    OracleDataAccess,
    Oracle = OracleDataAccess,
}
