using Npgsql;

namespace Briraria.Platform.Storage.Tests;

/// <summary>The PostgreSQL that .ci/postgres.sh starts; a test that needs it fails when it is not there.</summary>
public static class TestDatabase
{
    public static string ConnectionString(string database)
    {
        // Without the variable, every database test fails here instead of connecting elsewhere.
        var value = Environment.GetEnvironmentVariable("BACKEND_TEST_PG")
            ?? throw new InvalidOperationException("BACKEND_TEST_PG is not set: run the tests through .ci/test");
        // Only Database is replaced, so each test uses its own database on one server.
        return new NpgsqlConnectionStringBuilder(value) { Database = database }.ConnectionString;
    }
}
