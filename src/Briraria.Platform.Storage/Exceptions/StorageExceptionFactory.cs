/*
 * Translates exceptions from SQL Server, PostgreSQL, Oracle, sockets and EF Core into the storage
 * exception types, returning null when an exception is not recognised so callers can keep the
 * original. The public dispatcher switches on the runtime type and hands each case to a
 * provider-specific overload. It unwraps DbUpdateException and AggregateException by recursing
 * into itself and passes through anything already implementing IStorageException. Providers are
 * classified by error number, SQL state or message text. Constraint errors carry the constraint
 * name read from the provider and, when a model is given, the result of looking that name up in
 * the model.
 */
namespace Briraria.Platform.Storage.Exceptions;

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Metadata;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

public static class StorageExceptionFactory
{
    public static Exception AsStorageException(this Exception ex)
    {
        // Forwards with no model, so constraint exceptions get a ConstraintName but their model
        // lookup yields null.
        return ex.AsStorageException((IModel)null);
    }

    public static Exception AsStorageException(this Exception ex, IModel model)
    {
        // The typed pattern variables make each call below bind to the more specific private
        // overload instead of recursing into this one. Case order matters: PostgresException
        // derives from NpgsqlException and DbUpdateConcurrencyException from DbUpdateException, so
        // the derived cases must come first, and the compiler rejects them if placed after their
        // base.
        switch (ex)
        {
            // Already translated exceptions pass through unchanged, so translating twice does no
            // harm.
            case IStorageException:
                return ex;
            case SocketException socketException:
                return socketException.AsStorageException();
            case SqlException sqlException:
                return sqlException.AsStorageException(model);
            case PostgresException postgresException:
                return postgresException.AsStorageException(model);
            case NpgsqlException npgsqlException:
                return npgsqlException.AsStorageException();
            case OracleException oracleException:
                return oracleException.AsStorageException(model);
            case Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException dbUpdateConcurrencyException:
                return new ConcurrencyException(dbUpdateConcurrencyException.Message, dbUpdateConcurrencyException);
            case Microsoft.EntityFrameworkCore.DbUpdateException dbUpdateException:
                // The inner exception goes back through this dispatcher; a null inner exception
                // matches no case and yields null.
                return dbUpdateException.InnerException.AsStorageException(model);
            case AggregateException aggregateException:
                return aggregateException.AsStorageException(model);
            // Also catches subclasses of OperationCanceledException such as TaskCanceledException.
            case OperationCanceledException operationCanceledException:
                return new CommandCanceledException(operationCanceledException.Message, operationCanceledException);
            // Unrecognised exceptions give null rather than the input, leaving the caller to
            // decide whether to rethrow the original.
            default:
                return null;
        }
    }

    /// <summary>
    /// Translates each inner exception separately and keeps the untranslated ones as they are. For
    /// example, a single inner SqlException that maps to DeadlockException returns that exception
    /// alone, while two inners, or one that does not translate, give a new AggregateException with
    /// the original message over the resulting list.
    /// </summary>
    private static Exception AsStorageException(this AggregateException ex, IModel model)
    {
        var storageExceptions = new List<Exception>();
        foreach (var innerException in ex.InnerExceptions)
        {
            var translatedException = innerException.AsStorageException(model);
            storageExceptions.Add(translatedException ?? innerException);
        }
        // If only one exception found then return it
        if (storageExceptions.Count == 1 && storageExceptions[0] is IStorageException)
        {
            return storageExceptions[0];
        }
        
        return new AggregateException(ex.Message, storageExceptions);
    }
    
    /// <summary>
    /// The read timeout check runs first because it needs both this exact message and a
    /// TimeoutException inner. Anything unmatched returns null, including a wrapped socket error
    /// that the socket overload does not map.
    /// </summary>
    private static StorageException AsStorageException(this NpgsqlException ex)
    {
        if (ex.Message == "Exception while reading from stream" &&
            ex.InnerException is TimeoutException)
        {
            return new CommandTimeoutException(ex.Message, ex);
        }

        // Npgsql 10 wraps the socket's failure, e.g. an unknown host
        if (ex.InnerException is SocketException socketException && socketException.AsStorageException() is { } socketError)
            return socketError;

        // Npgsql 10 names the host that it could not reach
        if (ex.Message.StartsWith("Failed to connect to", StringComparison.Ordinal))
            return new StorageConnectionException(ex.Message, ex);

        switch (ex.Message)
        {
            case "Exception while connecting":
                return new StorageConnectionException(ex.Message, ex);
            case "No password has been provided but the backend requires one (in SASL/SCRAM-SHA-256)":
                return new StorageAuthenticationException(ex.Message, ex);
        }

        return null;
    }

    /// <summary>
    /// Only HostNotFound is mapped; every other socket error code gives null.
    /// </summary>
    private static StorageException AsStorageException(this SocketException ex)
    {
        switch (ex.SocketErrorCode)
        {
            case SocketError.HostNotFound:
                return new StorageConnectionException(ex.Message, ex);
        }

        return null;
    }

    /// <summary>
    /// The message checks run before the number switch, so a cancelled or timed-out command is
    /// reported as such whatever its number.
    /// </summary>
    private static Exception AsStorageException(this SqlException ex, IModel model = null)
    {
        if (ex.Message.Contains("Operation cancelled by user") ||
            ex.Message.Contains("ORA-01013"))
        {
            return new CommandCanceledException(ex.Message, ex);
        }

        if (ex.Message == "Execution Timeout Expired.  The timeout period elapsed prior to completion of the operation or the server is not responding.")
        {
            return new CommandTimeoutException(ex.Message, ex);
        }

        // Numbers not listed return null; numbers that share a result map to the same type, such
        // as 2601 and 2627, which both give UniqueKeyConstraintException.
        switch (ex.Number)
        {
            case 2:
                return new StorageConnectionException(ex.Message, ex);
            case 53:
                return new StorageConnectionException(ex.Message, ex);
            case 233:
                return new StorageAuthenticationException(ex.Message, ex);
            case 515:
                return new RequiredConstraintException(ex.Message, ex);
            // FindConstraint is an extension on IModel, so it can be called through a null model;
            // it then returns null while ConstraintName still holds the parsed name.
            case 547:
                return new ForeignKeyConstraintException(ex.Message, ex)
                {
                    ForeignKey = model.FindConstraint(ex.GetConstraintFromMessage()),
                    ConstraintName = ex.GetConstraintFromMessage()
                };
            case 1205:
                return new DeadlockException(ex.Message, ex);
            case 2601:
                return new UniqueKeyConstraintException(ex.Message, ex)
                {
                    UniqueKey = model.FindConstraint(ex.GetConstraintFromMessage()),
                    ConstraintName = ex.GetConstraintFromMessage()
                };
            case 2627:
                return new UniqueKeyConstraintException(ex.Message, ex)
                {
                    UniqueKey = model.FindConstraint(ex.GetConstraintFromMessage()),
                    ConstraintName = ex.GetConstraintFromMessage()
                };
            case 4060:
                return new StorageAuthenticationException(ex.Message, ex);
            case 8115:
                return new NumericOverflowException(ex.Message, ex);
            case 2628:
                return new MaxLengthExceededException(ex.Message, ex);
            case 8152:
                return new MaxLengthExceededException(ex.Message, ex);
            case 18456:
                return new StorageAuthenticationException(ex.Message, ex);
        }

        return null;
    }

    private static StorageException AsStorageException(this PostgresException ex,
        IModel model = null)
    {
        // Classification uses the SQL state code rather than the message, and the constraint name
        // comes straight from the exception's ConstraintName property.
        switch (ex.SqlState)
        {
            case PostgresErrorCodes.DeadlockDetected:
                return new DeadlockException(ex.Message, ex);
            case PostgresErrorCodes.StringDataRightTruncation:
                return new MaxLengthExceededException(ex.Message, ex);
            case PostgresErrorCodes.NumericValueOutOfRange:
                return new NumericOverflowException(ex.Message, ex);
            case PostgresErrorCodes.NotNullViolation:
                return new RequiredConstraintException(ex.Message, ex);
            case PostgresErrorCodes.ForeignKeyViolation:
                return new ForeignKeyConstraintException(ex.Message, ex)
                {
                    ForeignKey = model.FindConstraint(ex.GetConstraintFromMessage()),
                    ConstraintName = ex.GetConstraintFromMessage()
                };
            case PostgresErrorCodes.UniqueViolation:
                return new UniqueKeyConstraintException(ex.Message, ex)
                {
                    UniqueKey = model.FindConstraint(ex.GetConstraintFromMessage()),
                    ConstraintName = ex.GetConstraintFromMessage()
                };
            case PostgresErrorCodes.InvalidAuthorizationSpecification:
                return new StorageAuthenticationException(ex.Message, ex);
            case PostgresErrorCodes.InvalidPassword:
                return new StorageAuthenticationException(ex.Message, ex);
        }

        return null;
    }

    private static Exception AsStorageException(this OracleException ex, IModel model = null)
    {
        // Classification uses the number alone: 2291 and 2292 both map to foreign key errors, 60
        // and 4020 both to deadlocks, and unlisted numbers give null.
        switch (ex.Number)
        {
            case 1:
                return new UniqueKeyConstraintException(ex.Message, ex)
                {
                    UniqueKey = model.FindConstraint(ex.GetConstraintFromMessage()),
                    ConstraintName = ex.GetConstraintFromMessage()
                };
            case 60:
                return new DeadlockException(ex.Message, ex);
            case 1400:
                return new RequiredConstraintException(ex.Message, ex);
            case 1407:
                return new RequiredConstraintException(ex.Message, ex);
            case 2291:
                return new ForeignKeyConstraintException(ex.Message, ex)
                {
                    ForeignKey = model.FindConstraint(ex.GetConstraintFromMessage()),
                    ConstraintName = ex.GetConstraintFromMessage()
                };
            case 2292:
                return new ForeignKeyConstraintException(ex.Message, ex)
                {
                    ForeignKey = model.FindConstraint(ex.GetConstraintFromMessage()),
                    ConstraintName = ex.GetConstraintFromMessage()
                };
            case 1005:
                return new StorageAuthenticationException(ex.Message, ex);
            case 1013:
                return new CommandCanceledException(ex.Message, ex);
            case 1017:
                return new StorageAuthenticationException(ex.Message, ex);
            case 1034:
                return new StorageConnectionException(ex.Message, ex);
            case 12154:
                return new StorageConnectionException(ex.Message, ex);
            case 12899:
                return new MaxLengthExceededException(ex.Message, ex);
            case 4020:
                return new DeadlockException(ex.Message, ex);
        }

        return null;
    }

    /// <summary>
    /// Guards the lookup, so callers without a model get null instead of calling ModelExtension
    /// with a null model.
    /// </summary>
    private static string FindConstraint(this IModel model, string constraintName)
    {
        if (model == null)
        {
            return null;
        }
        return ModelExtension.FindConstraint(model, constraintName);
    }

    private static string GetConstraintFromMessage(this SqlException ex)
    {
        // Captures the quoted text after the word constraint or index. A message containing
        // constraint "FK_Order_Customer" gives FK_Order_Customer, and a message with no match
        // gives null.
        var r = new Regex("(?:constraint|index) [\"']([^\"']*)[\"']");
        return r.Match(ex.Message).Groups[1] is { Success: true } name ? name.Value : null;
    }

    private static string GetConstraintFromMessage(this PostgresException ex)
    {
        return ex.ConstraintName;
    }

    private static string GetConstraintFromMessage(this OracleException ex)
    {
        // Takes the first text in parentheses, strips the brackets and keeps the part after the
        // last dot, so (APP.UK_ORDER_NO) gives UK_ORDER_NO; with no parentheses in the message the
        // result is null.
        var r = new Regex("\\([^)]*\\)");
        var match = r.Matches(ex.Message).FirstOrDefault()?.ToString();
        return match?.Replace("(", "").Replace(")", "").Split('.').LastOrDefault();
    }
}
