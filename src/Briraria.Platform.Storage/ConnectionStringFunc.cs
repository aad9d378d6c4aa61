using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage
{
	/// <summary>
	/// An implementation of function to obtain the connection string to a data base within the application.
	/// </summary>
	public static class ConnectionStringFunc
	{
		/// <summary>
		/// Builds a function to get a named connection string from an app configuration.
		/// </summary>
		/// <param name="name">The name of a connection string.</param>
		public static Func<IServiceProvider, string> FromConfigurationByName(string name)
		{
			return serviceProvider =>
				serviceProvider.GetRequiredService<IConfiguration>().GetConnectionString(name);
		}
	}
}
