/*
 * Takes a lock on a named resource by calling the lock_object stored procedure with the resource
 * name and the exclusive mode, inside a transaction. The command joins the context's current
 * transaction or starts one, so the caller owns its commit or rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Oracle.ManagedDataAccess.Client;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Platform.Storage.Threading;

/// <summary>
/// Блокирует ресурс
/// </summary>
public static class DbLock
{
    /// <summary>
    /// Passed to the procedure as the lock mode argument.
    /// </summary>
    private const string LockMode = "Exclusive";

    /// <summary>
    /// Останавливает другие потоки при обращении к ресурсу
    /// </summary>
    /// <param name="databaseFacade"> Подключение к базе данных </param>
    /// <param name="resource"> Блокируемый ресурс </param>
    public static async Task<bool> GetAsync(DatabaseFacade databaseFacade,
        string resource,
        CancellationToken cancellationToken = default,
        int defaultTimeout = 60)
    {
        await using var command = databaseFacade.GetDbConnection().CreateCommand();
        {
            // Timeout is in seconds, 60 by default.
            command.CommandTimeout = defaultTimeout;
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "lock_object";

            if (command is OracleCommand oraCommand)
            {
                // Oracle binds by position unless told otherwise; binding by name lets the
                // prefixed names below match the procedure.
                oraCommand.BindByName = true;
            }

            var p_resource = command.CreateParameter();
            p_resource.Direction = ParameterDirection.Input;
            // Oracle names carry an a_ prefix; other providers get the bare names.
            p_resource.ParameterName = command is OracleCommand ? "a_id" : "id";
            p_resource.DbType = DbType.String;
            p_resource.Value = resource;

            var p_lockMode = command.CreateParameter();
            p_lockMode.Direction = ParameterDirection.Input;
            p_lockMode.ParameterName = command is OracleCommand ? "a_lockmode" : "lockmode";
            p_lockMode.DbType = DbType.String;
            p_lockMode.Value = LockMode;

            command.Parameters.Add(p_resource);
            command.Parameters.Add(p_lockMode);

            // A transaction started here becomes the facade's current transaction and is left
            // open, so the lock stays in that caller's unit of work.
            command.Transaction = databaseFacade.CurrentTransaction != null
                ? databaseFacade.CurrentTransaction.GetDbTransaction()
                : (await databaseFacade.BeginTransactionAsync(cancellationToken))
                    .GetDbTransaction();

            await databaseFacade.OpenConnectionAsync(cancellationToken);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // Always true; a failing call throws from ExecuteNonQueryAsync instead.
        return true;
    }
}
