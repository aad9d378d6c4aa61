using Briraria.Platform.Metadata;

namespace Briraria.Platform.Storage
{
	/// <summary>
	/// Обеспечивает настройки для инициализации стандартных провайдеров данных.
	/// </summary>
	[System.Obsolete("Класс потерял необходимость и будет в ближайших версиях удален.")]
	public class GraphQLDbSettings
	{
		/// <summary>
		/// Конструктор класса для инициализации базовых свойств.
		/// </summary>
		/// <param name="providerType">Тип провайдера.</param>
		[System.Obsolete("Класс потерял необходимость и будет в ближайших версиях удален.")]
		public GraphQLDbSettings(HbmProviderType providerType)
		{
		}
	}
}
