/*
 * Carries the service provider into expression items, which resolve target-set, full-text and
 * DbContext services from it.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage.Filters.FilterExpressionItems
{
	public class ProviderArgs
	{
		public IServiceProvider ServiceProvider { get; set; }

		public ProviderArgs(IServiceProvider serviceProvider)
		{
			ServiceProvider = serviceProvider;
		}

		public IDbContext GetDbContext(Type typeDbContext)
		{
			// GetRequiredService throws when the type is not registered, and the cast requires the
			// service to implement IDbContext.
			return (IDbContext)ServiceProvider.GetRequiredService(typeDbContext);
		}
	}
}
