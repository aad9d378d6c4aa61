using System;
using Briraria.Platform.Common;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage.KeyedServices
{
	/// <inheritdoc cref="ServiceProviderServiceExtensions" />
	public static class ServiceProviderExtensions
	{
		/// <summary>
		/// Попытка найти сервис по ключу.
		/// </summary>
		/// <typeparam name="TService">Тип сервиса.</typeparam>
		/// <param name="serviceProvider">Поставщик сервисов.</param>
		/// <param name="serviceKey">Ключ сервиса.</param>
		/// <returns>Сервис предоставленного типа.</returns>
		public static TService GetKeyedService<TService>(this IServiceProvider serviceProvider, object serviceKey)
		{
			var map = serviceProvider.GetRequiredService<KeyedServiceMap<TService>>();
			if (map.TryGetKeyedServiceType(serviceKey!, out var serviceType))
			{
				return (TService)serviceProvider.GetService(serviceType!);
			}
			return default;
		}

		/// <summary>
		/// Поиск обязательного сервиса по ключу.
		/// </summary>
		/// <typeparam name="TService">Тип сервиса.</typeparam>
		/// <param name="serviceProvider">Поставщик сервисов.</param>
		/// <param name="serviceKey">Ключ сервиса.</param>
		/// <returns>Сервис предоставленного типа.</returns>
		/// <exception cref="InvalidOperationException">Throws if required service is not found.</exception>
		public static TService GetRequiredKeyedService<TService>(this IServiceProvider serviceProvider, object serviceKey)
		{
			var service = serviceProvider.GetKeyedService<TService>(serviceKey);
			if (service == null)
			{
				throw new InvalidOperationException($"Не найден сервис для запрашиваемого ключа: {serviceKey}");
			}
			return service;
		}
	}
}
