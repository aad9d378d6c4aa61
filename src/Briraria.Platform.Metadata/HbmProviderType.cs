namespace Briraria.Platform.Metadata;

/// <summary>
/// Database provider of a mapping. Aliases name the same provider; the values index per-provider slots (value + 1, slot 0 is the default).
/// </summary>
public enum HbmProviderType
{
    None = -1,
    SqlServer = 0,
    SqlClient = SqlServer,
    Npgsql = 1,
    PostgreSQL = Npgsql,
    PostgreSql = Npgsql,
    Oracle = 2,
    OracleDataAccess = Oracle,
}
