using System;

namespace Briraria.Platform.Storage
{
	/// <summary>
	/// Обеспечивает реализацию объекта, содержащего ключ.
	/// </summary>
	public interface IKeyedEntity
	{
		#region Properties

		/// <summary>
		/// Получает значения ключа объекта.
		/// </summary>
		object[] KeyValues { get; }

		/// <summary>
		/// Получает или устанавливает значение свойства по определённому имени.
		/// </summary>
		/// <value>Значение свойства.</value>
		/// <param name="name">Имя свойства.</param>
		/// <exception cref="MissingFieldException">Поле с переданым именем не найдено.</exception>
		[System.Runtime.CompilerServices.IndexerName("__Item")]
		object this[string name] { get; set; }

		#endregion

		#region Methods

		/// <summary>
		/// Возвращает тип сущности.
		/// </summary>
		/// <returns>Тип главного интерфейса сущности.</returns>
		Type GetMainInterface();

		/// <summary>
		/// Проверяет, было ли изменено значение свойства <paramref name="propertyName" />.
		/// </summary>
		/// <param name="propertyName">Свойство для проверки.</param>
		/// <exception cref="MissingFieldException">Поле с переданым именем не найдено.</exception>
		/// <exception cref="NotSupportedException">Метод не поддерживает работу с этим объектом.</exception>
		bool IsModified(string propertyName) => throw new NotSupportedException();

		/// <summary>
		/// Сбрасывает все флаги информирующие об изменении значений свойств.
		/// </summary>
		/// <exception cref="NotSupportedException">Метод не поддерживает работу с этим объектом.</exception>
		void ResetModifiedFlags() => throw new NotSupportedException();

		#endregion
	}
}
