namespace Briraria.Platform.Storage
{
	/// <summary>
	/// Обёртка для ключа с количеством его использований.
	/// </summary>
	public class KeyCounter<TKey>
	{
		#region Properties

		/// <summary>
		/// Получает или устанавливает ключ.
		/// </summary>
		public TKey Key { get; set; }

		/// <summary>
		/// Получает или устанавливает количество использований ключа.
		/// </summary>
		public int Count { get; set; }

		#endregion
	}
}
