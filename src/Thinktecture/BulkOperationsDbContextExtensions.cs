using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Thinktecture.EntityFrameworkCore.BulkOperations;

namespace Thinktecture
{
	/// <summary>
	/// Extension methods on DbContext for bulk operations.
	/// </summary>
	public static class BulkOperationsDbContextExtensions
	{
		/// <summary>
		/// Performs a SqlBulkCopy operation with the unchanged entities.
		/// </summary>
		/// <typeparam name="T">Type of the entity to insert. Type must be mapped in EF Core model.</typeparam>
		/// <param name="ctx">The <see cref="IDbContext"/>.</param>
		/// <param name="entities">The entities to insert.</param>
		/// <param name="propertiesToInsert">An expression to return an anonymous object with the properties to insert. Use <c>e => new { e.Prop1, e.Prop2 }</c>. <see langword="null" /> to insert all properties.</param>
		/// <param name="cancellationToken">Token to cancel the operation.</param>
		public static async Task BulkInsertAsync<T>(this IDbContext ctx, IEnumerable<T> entities, Expression<Func<T, object>> propertiesToInsert = null, CancellationToken cancellationToken = default)
			where T : class
		{
			await ctx.GetDbContext<DbContext>().BulkInsertAsync(entities, propertiesToInsert, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Performs a SqlBulkCopy operation with the unchanged entities.
		/// </summary>
		/// <typeparam name="T">Type of the entity to insert. Type must be mapped in EF Core model.</typeparam>
		/// <param name="ctx">The <see cref="IDbContext"/>.</param>
		/// <param name="entities">The entities to insert.</param>
		/// <param name="options">The options for this operation.</param>
		/// <param name="cancellationToken">Token to cancel the operation.</param>
		public static async Task BulkInsertAsync<T>(this IDbContext ctx, IEnumerable<T> entities, IBulkInsertOptions options, CancellationToken cancellationToken = default)
			where T : class
		{
			await ctx.GetDbContext<DbContext>().BulkInsertAsync(entities, options, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Updates the received entities.
		/// </summary>
		/// <typeparam name="T">Type of the entity to update. Type must be mapped in EF Core model.</typeparam>
		/// <param name="ctx">The <see cref="IDbContext"/>.</param>
		/// <param name="entities">The entities to update.</param>
		/// <param name="propertiesToUpdate">An expression to return an anonymous object with the properties to update. Use <c>e => new { e.Prop1, e.Prop2 }</c>. <see langword="null" /> to update all properties.</param>
		/// <param name="propertiesToMatchOn">An expression to return an anonymous object with the properties to use in <c>MATCH</c> clause. Expressions are only SQL Server and PostgreSQL. Use <c>e => new { e.Prop1, e.Prop2 }</c>.</param>
		/// <param name="cancellationToken">Token to cancel the operation.</param>
		public static async Task<int> BulkUpdateAsync<T>(this IDbContext ctx, IEnumerable<T> entities, Expression<Func<T, object>> propertiesToUpdate = null, Expression<Func<T, object>> propertiesToMatchOn = null, CancellationToken cancellationToken = default)
			where T : class
		{
			return await ctx.GetDbContext<DbContext>().BulkUpdateAsync(entities, propertiesToUpdate, propertiesToMatchOn, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Updates the received entities.
		/// </summary>
		/// <typeparam name="T">Type of the entity to update. Type must be mapped in EF Core model.</typeparam>
		/// <param name="ctx">The <see cref="IDbContext"/>.</param>
		/// <param name="entities">The entities to update.</param>
		/// <param name="options">The options for this operation.</param>
		/// <param name="cancellationToken">Token to cancel the operation.</param>
		public static async Task<int> BulkUpdateAsync<T>(this IDbContext ctx, IEnumerable<T> entities, IBulkUpdateOptions options, CancellationToken cancellationToken = default)
			where T : class
		{
			return await ctx.GetDbContext<DbContext>().BulkUpdateAsync(entities, options, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Inserts or updates the received entities.
		/// </summary>
		/// <typeparam name="T">Type of the entity to upsert. Type must be mapped in EF Core model.</typeparam>
		/// <param name="ctx">The <see cref="IDbContext"/>.</param>
		/// <param name="entities">The entities to upsert.</param>
		/// <param name="propertiesToInsert">An expression to return an anonymous object with the properties to insert. Use <c>e => new { e.Prop1, e.Prop2 }</c>. <see langword="null" /> to insert all properties.</param>
		/// <param name="propertiesToUpdate">An expression to return an anonymous object with the properties to update. Use <c>e => new { e.Prop1, e.Prop2 }</c>. <see langword="null" /> to update all properties.</param>
		/// <param name="propertiesToMatchOn">An expression to return an anonymous object with the properties to use in <c>MATCH</c> clause. Expressions are only SQL Server and PostgreSQL. Use <c>e => new { e.Prop1, e.Prop2 }</c>.</param>
		/// <param name="cancellationToken">Token to cancel the operation.</param>
		public static async Task<int> BulkInsertOrUpdateAsync<T>(this IDbContext ctx, IEnumerable<T> entities, Expression<Func<T, object>> propertiesToInsert = null, Expression<Func<T, object>> propertiesToUpdate = null, Expression<Func<T, object>> propertiesToMatchOn = null, CancellationToken cancellationToken = default)
			where T : class
		{
			return await ctx.GetDbContext<DbContext>().BulkInsertOrUpdateAsync(entities, propertiesToInsert, propertiesToUpdate, propertiesToMatchOn, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Inserts or updates the received entities.
		/// </summary>
		/// <typeparam name="T">Type of the entity to upsert. Type must be mapped in EF Core model.</typeparam>
		/// <param name="ctx">The <see cref="IDbContext"/>.</param>
		/// <param name="entities">The entities to upsert.</param>
		/// <param name="options">The options for this operation.</param>
		/// <param name="cancellationToken">Token to cancel the operation.</param>
		public static async Task<int> BulkInsertOrUpdateAsync<T>(this IDbContext ctx, IEnumerable<T> entities, IBulkInsertOrUpdateOptions options, CancellationToken cancellationToken = default)
			where T : class
		{
			return await ctx.GetDbContext<DbContext>().BulkInsertOrUpdateAsync(entities, options, cancellationToken).ConfigureAwait(false);
		}
	}
}
