namespace Briraria.Platform.Storage
{
	/// <summary>
	/// Спроецированный объект результата соединения двух последовательностей.
	/// </summary>
	/// <typeparam name="TLeft">Тип объекта первой соединяемой последовательности.</typeparam>
	/// <typeparam name="TRight">Тип объекта второй соединяемой последовательности.</typeparam>
	public class JoinResult<TLeft, TRight>
	{
		#region Properties

		/// <summary>
		/// Получает или устанавливает левый объект конечного результата.
		/// </summary>
		public TLeft Left { get; set; }

		/// <summary>
		/// Получает или устанавливает правый объект конечного результата.
		/// </summary>
		public TRight Right { get; set; }

		#endregion
	}
}
