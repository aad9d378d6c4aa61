using System;
using System.Collections.Generic;

namespace Briraria.Platform.Storage.KeyedServices
{
	/// <summary>
	/// Класс содержит словарь ключей и типов сервисов, зарегистрированных в конфигурации.
	/// </summary>
	/// <typeparam name="TService">Тип сервиса.</typeparam>
	internal class KeyedServiceMap<TService>
	{
		#region Fields

		private readonly Dictionary<object, Type> _dictionaryOfServices;

		#endregion

		#region Constructors

		/// <summary>
		/// Создает объект <see cref="KeyedServiceMap{TService}"/>.
		/// </summary>
		public KeyedServiceMap()
		{
			_dictionaryOfServices = new Dictionary<object, Type>();
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Перевлючить ключ сервиса с определённым типом из <see cref="_dictionaryOfServices"/>.
		/// </summary>
		/// <param name="serviceKey">Ключ сервиса.</param>
		/// <param name="serviceType">Тип сервиса.</param>
		/// <exception cref="ArgumentException">Ключ не должен содержат null.</exception>
		public void Map(object serviceKey, Type serviceType)
		{
			if (serviceKey == null)
			{
				throw new ArgumentException($"Недопускается использовать null в качестве ключа сервиса: {{0}}", nameof(serviceKey));
			}
			_dictionaryOfServices[serviceKey] = serviceType;
		}

		/// <summary>
		/// Перевлючить ключ сервиса с определённым типом из <see cref="_dictionaryOfServices"/>.
		/// </summary>
		/// <param name="serviceKey">Ключ сервиса. Не допускается использовать null.</param>
		/// <param name="serviceType">Тип сервиса.</param>
		/// <returns>Признак успешного переключения ключа на тип.</returns>
		/// <exception cref="ArgumentException">Ключ не должен содержат null.</exception>
		public bool TryMap(object serviceKey, Type serviceType)
		{
			if (serviceKey == null)
			{
				throw new ArgumentException($"Недопускается использовать null в качестве ключа сервиса: {{0}}", nameof(serviceKey));
			}
			return _dictionaryOfServices.TryAdd(serviceKey, serviceType);
		}

		/// <summary>
		/// Попытка найти тип сервиса в словаре ключей и типов.
		/// </summary>
		/// <param name="serviceKey">Ключ сервиса.</param>
		/// <param name="serviceType">Тип сервиса.</param>
		/// <returns>Возвращает <b>true</b> если тип сервиса найден, иначе <b>false</b>.</returns>
		public bool TryGetKeyedServiceType(object serviceKey, out Type serviceType)
		{
			if (serviceKey is null)
			{
				serviceType = default!;

				return false;
			}

			return _dictionaryOfServices.TryGetValue(serviceKey, out serviceType);
		}
		#endregion
	}
}
