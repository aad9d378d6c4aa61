/*
 * Extends the Npgsql retrying execution strategy so that an exception leaving a retried operation
 * is converted by StorageExceptionFactory, using the current context's model. When the factory
 * returns nothing, the original exception is rethrown. The synchronous and asynchronous Execute
 * overrides let the base retry loop run to completion first, so the conversion only ever sees the
 * final failure. ShouldRetryOn and ShouldVerifySuccessOn look through a StorageException wrapper
 * to its inner exception, and an NpgsqlException caused by a TimeoutException is not retried.
 */
using Briraria.Platform.Storage.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL;

namespace Briraria.Platform.Storage.Execution.PostgreSQL
{
    public class NpgsqlRetryingExecutionStrategyEx : NpgsqlRetryingExecutionStrategy
    {
        public NpgsqlRetryingExecutionStrategyEx(DbContext context) : base(context)
        {
        }
        public NpgsqlRetryingExecutionStrategyEx(ExecutionStrategyDependencies dependencies) : base(dependencies)
        {
        }
        public NpgsqlRetryingExecutionStrategyEx(DbContext context, int maxRetryCount) : base(context, maxRetryCount)
        {
        }
        public NpgsqlRetryingExecutionStrategyEx(ExecutionStrategyDependencies dependencies, int maxRetryCount) : base(dependencies, maxRetryCount)
        {
        }
        public NpgsqlRetryingExecutionStrategyEx(DbContext context, int maxRetryCount, TimeSpan maxRetryDelay, ICollection<string> errorCodesToAdd) : base(context, maxRetryCount, maxRetryDelay, errorCodesToAdd)
        {
        }
        public NpgsqlRetryingExecutionStrategyEx(ExecutionStrategyDependencies dependencies, int maxRetryCount, TimeSpan maxRetryDelay, ICollection<string> errorCodesToAdd) : base(dependencies, maxRetryCount, maxRetryDelay, errorCodesToAdd)
        {
        }

        /// <summary>
        /// The catch only sees what escapes the base strategy after its retry loop has ended, so
        /// the conversion never alters retry decisions.
        /// </summary>
        public override TResult Execute<TState, TResult>(TState state, Func<DbContext, TState, TResult> operation, Func<DbContext, TState, ExecutionResult<TResult>> verifySucceeded)
        {
            try
            {
                return base.Execute(state, operation, verifySucceeded);
            }
             catch (Exception e)
            {
                // The model is read only on failure, from the context the strategy is bound to,
                // and is passed to the factory together with the exception.
                var model = Dependencies.CurrentContext.Context.Model;
                var storageEx = StorageExceptionFactory.AsStorageException(e, model);
                // A null result means the factory has no mapping for this exception. In that case
                // the bare throw below rethrows the original and keeps its stack trace.
                if (storageEx != null)
                {
                    throw storageEx;
                }
                throw;
            }
        }

        public override async Task<TResult> ExecuteAsync<TState, TResult>(TState state, Func<DbContext, TState, CancellationToken, Task<TResult>> operation, Func<DbContext, TState, CancellationToken, Task<ExecutionResult<TResult>>> verifySucceeded, CancellationToken cancellationToken = default)
        {
            try
            {
                // The await must stay inside the try: returning the task without awaiting it would
                // let a faulted task bypass this catch and skip the conversion.
                return await base.ExecuteAsync(state, operation, verifySucceeded, cancellationToken);
            }
            catch (Exception e)
            {
                // The same conversion as the synchronous path, so both call styles give callers
                // the same exception types.
                var model = Dependencies.CurrentContext.Context.Model;
                var storageEx = StorageExceptionFactory.AsStorageException(e, model);
                if (storageEx != null)
                {
                    throw storageEx;
                }
                throw;
            }
        }
        /// <summary>
        /// These three overrides only delegate to the base, so the retry hooks and the delay
        /// calculation behave exactly as in NpgsqlRetryingExecutionStrategy.
        /// </summary>
        protected override void OnRetry()
        {
            base.OnRetry();
        }
        protected override TimeSpan? GetNextDelay(Exception lastException)
        {
            return base.GetNextDelay(lastException);
        }
        protected override void OnFirstExecution()
        {
            base.OnFirstExecution();
        }
        protected override bool ShouldRetryOn(Exception exception)
        {
            // This recursion peels off nested StorageException wrappers until it reaches an
            // exception that is not a StorageException. A StorageException with no inner exception
            // falls through to the checks below unchanged.
            if (exception is StorageException && ((StorageException)exception).InnerException != null)
                return ShouldRetryOn(((StorageException)exception).InnerException);

            // A client-side TimeoutException wrapped in an NpgsqlException stops the retry loop at
            // once, so a timed-out command is not sent again. Other NpgsqlExceptions go on to the
            // base decision.
            if(exception is NpgsqlException && exception.InnerException != null && exception.InnerException is TimeoutException)
                return false;

            // Everything else, including an unwrapped inner exception reached through the
            // recursion above, uses the base strategy's list of transient errors.
            return base.ShouldRetryOn(exception);
        }
        protected override bool ShouldVerifySuccessOn(Exception exception)
        {
            // Unlike ShouldRetryOn, this unwraps only one level of StorageException. The inner
            // exception goes straight to the base check, without the timeout rule.
            if (exception is StorageException && ((StorageException)exception).InnerException != null)
                return base.ShouldVerifySuccessOn(((StorageException)exception).InnerException);

            return base.ShouldVerifySuccessOn(exception);
        }
    }
}
