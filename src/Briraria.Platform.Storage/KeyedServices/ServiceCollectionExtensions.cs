using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using static Briraria.Platform.Storage.KeyedServices.ServiceProviderExtensions;

namespace Briraria.Platform.Storage.KeyedServices
{
	/// <inheritdoc cref="ServiceCollectionServiceExtensions" />
	public static class ServiceCollectionExtensions
	{
		/// <summary>
		/// Регистрация сервиса с ключом в методе расширений коллекции сервисов. Сервис регистрируется в <see cref="ServiceLifetime.Scoped"/>.
		/// </summary>
		/// <typeparam name="TService">Тип сервиса.</typeparam>
		/// <typeparam name="TImplementation">Тип зарегистрированного сервиса.</typeparam>
		/// <param name="serviceCollection">Коллекция сервисов.</param>
		/// <param name="serviceKey">Ключ сервиса.</param>
		/// <returns>Обновлённая <see cref="IServiceCollection"/>.</returns>
		public static IServiceCollection AddKeyedScoped<TService, TImplementation>(this IServiceCollection serviceCollection, object serviceKey)
			where TService : class
			where TImplementation : class, TService
		{
			serviceCollection.MapKeyedService<TService, TImplementation>(serviceKey);

			serviceCollection.AddScoped(typeof(TImplementation));

			return serviceCollection;
		}

		/// <summary>
		/// Регистрация сервиса с ключом в методе расширений коллекции сервисов. Сервис регистрируется в <see cref="ServiceLifetime.Transient"/>.
		/// </summary>
		/// <typeparam name="TService">Тип сервиса.</typeparam>
		/// <typeparam name="TImplementation">Тип зарегистрированного сервиса.</typeparam>
		/// <param name="serviceCollection">Коллекция сервисов.</param>
		/// <param name="serviceKey">Ключ сервиса.</param>
		/// <returns>Обновлённая <see cref="IServiceCollection"/>.</returns>
		public static IServiceCollection AddKeyedTransient<TService, TImplementation>(this IServiceCollection serviceCollection, object serviceKey)
			where TService : class
			where TImplementation : class, TService
		{
			serviceCollection.MapKeyedService<TService, TImplementation>(serviceKey);

			serviceCollection.AddTransient(typeof(TImplementation));

			return serviceCollection;
		}

		/// <summary>
		/// Регистрация сервиса с ключом в методе расширений коллекции сервисов. Сервис регистрируется в <see cref="ServiceLifetime.Singleton"/>.
		/// </summary>
		/// <typeparam name="TService">Тип сервиса.</typeparam>
		/// <typeparam name="TImplementation">Тип зарегистрированного сервиса.</typeparam>
		/// <param name="serviceCollection">Коллекция сервисов.</param>
		/// <param name="serviceKey">Ключ сервиса.</param>
		/// <returns>Обновлённая <see cref="IServiceCollection"/>.</returns>
		public static IServiceCollection AddKeyedSingleton<TService, TImplementation>(this IServiceCollection serviceCollection, object serviceKey)
			where TService : class
			where TImplementation : class, TService
		{
			serviceCollection.MapKeyedService<TService, TImplementation>(serviceKey);

			serviceCollection.AddSingleton(typeof(TImplementation));

			return serviceCollection;
		}

		/// <summary>
		/// Регистрация сервиса с ключом в методе расширений коллекции сервисов, если этот сервис не был зарегистрирован ранее.
		/// Если сервис уже существует, то регистрация прерывается. Сервис регистрируется в <see cref="ServiceLifetime.Scoped"/>.
		/// </summary>
		/// <typeparam name="TService">Тип сервиса.</typeparam>
		/// <typeparam name="TImplementation">Тип зарегистрированного сервиса.</typeparam>
		/// <param name="serviceCollection">Коллекция сервисов.</param>
		/// <param name="serviceKey">Ключ сервиса.</param>
		/// <returns>Обновлённая <see cref="IServiceCollection"/>.</returns>
		public static IServiceCollection TryAddKeyedScoped<TService, TImplementation>(this IServiceCollection serviceCollection, object serviceKey)
			where TService : class
			where TImplementation : class, TService
		{
			if (serviceCollection.TryMapKeyedService<TService, TImplementation>(serviceKey))
			{
				serviceCollection.AddScoped(typeof(TImplementation));
			}

			return serviceCollection;
		}

		/// <summary>
		/// Регистрация сервиса с ключом в методе расширений коллекции сервисов, если этот сервис не был зарегистрирован ранее.
		/// Если сервис уже существует, то регистрация прерывается. Сервис регистрируется в <see cref="ServiceLifetime.Transient"/>.
		/// </summary>
		/// <typeparam name="TService">Тип сервиса.</typeparam>
		/// <typeparam name="TImplementation">Тип зарегистрированного сервиса.</typeparam>
		/// <param name="serviceCollection">Коллекция сервисов. <exception cref="ArgumentException">Throws if key is null.</exception></param>
		/// <param name="serviceKey">Ключ сервиса.</param>
		/// <returns>Обновлённая <see cref="IServiceCollection"/>.</returns>
		public static IServiceCollection TryAddKeyedTransient<TService, TImplementation>(this IServiceCollection serviceCollection, object serviceKey)
			where TService : class
			where TImplementation : class, TService
		{
			if (serviceCollection.TryMapKeyedService<TService, TImplementation>(serviceKey))
			{
				serviceCollection.AddTransient(typeof(TImplementation));
			}

			return serviceCollection;
		}

		/// <summary>
		/// Регистрация сервиса с ключом в методе расширений коллекции сервисов, если этот сервис не был зарегистрирован ранее.
		/// Если сервис уже существует, то регистрация прерывается. Сервис регистрируется в <see cref="ServiceLifetime.Singleton"/>.
		/// </summary>
		/// <typeparam name="TService">Тип сервиса.</typeparam>
		/// <typeparam name="TImplementation">Тип зарегистрированного сервиса.</typeparam>
		/// <param name="serviceCollection">Коллекция сервисов.</param>
		/// <param name="serviceKey">Ключ сервиса.</param>
		/// <returns>Обновлённая <see cref="IServiceCollection"/>.</returns>
		public static IServiceCollection TryAddKeyedSingleton<TService, TImplementation>(this IServiceCollection serviceCollection, object serviceKey)
			where TService : class
			where TImplementation : class, TService
		{
			if (serviceCollection.TryMapKeyedService<TService, TImplementation>(serviceKey))
			{
				serviceCollection.AddSingleton(typeof(TImplementation));
			}

			return serviceCollection;
		}

		#region Private methods

		/// <summary>
		/// Регистрация сервиса с ключом в коллекции сервисов.
		/// </summary>
		/// <typeparam name="TService">Тип сервиса.</typeparam>
		/// <typeparam name="TImplementation">Тип зарегистрированного сервиса.</typeparam>
		/// <param name="serviceCollection">Коллекция сервисов.</param>
		/// <param name="serviceKey">Ключ сервиса.</param>
		private static void MapKeyedService<TService, TImplementation>(this IServiceCollection serviceCollection, object serviceKey)
		{
			var map = serviceCollection.GetKeyedServiceMap<TService>();

			map.Map(serviceKey, typeof(TImplementation));
		}

		/// <summary>
		/// Регистрация сервиса с ключом в коллекции сервисов.
		/// </summary>
		/// <typeparam name="TService">Тип сервиса.</typeparam>
		/// <typeparam name="TImplementation">Тип зарегистрированного сервиса.</typeparam>
		/// <param name="serviceCollection">Коллекция сервисов.</param>
		/// <param name="serviceKey">Ключ сервиса.</param>
		private static bool TryMapKeyedService<TService, TImplementation>(this IServiceCollection serviceCollection, object serviceKey)
		{
			var map = serviceCollection.GetKeyedServiceMap<TService>();
			return map.TryMap(serviceKey, typeof(TImplementation));
		}

		/// <summary>
		/// Получить экземпляр <see cref="KeyedServiceMap{TService}"/> зарегистрированный в коллекции сервисов.
		/// </summary>
		/// <typeparam name="TService">Тип сервиса.</typeparam>
		/// <param name="serviceCollection">Коллекция сервисов.</param>
		/// <returns>Экземпляр <see cref="KeyedServiceMap{TService}"/>.</returns>
		private static KeyedServiceMap<TService> GetKeyedServiceMap<TService>(this IServiceCollection serviceCollection)
		{
			var map = serviceCollection.SingleOrDefault(descriptor => descriptor.ServiceType == typeof(KeyedServiceMap<TService>))
					  ?.ImplementationInstance as KeyedServiceMap<TService>;
			if (map == null)
			{
				map = new KeyedServiceMap<TService>();
				serviceCollection.AddSingleton(map);
			}

			return map;
		}
		#endregion
	}
}
