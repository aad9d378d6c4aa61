using System;
using System.Linq.Expressions;

using Briraria.Platform.Common.Extensions;

namespace Briraria.Platform.Storage
{
	/// <summary>
	/// Набор методов расширения для <see cref="IKeyedEntity" />.
	/// </summary>
	public static class KeyedEntityExtensions
	{
		/// <summary>
		/// Проверяет, было ли изменено значение свойства <paramref name="expression" />.
		/// </summary>
		/// <typeparam name="T">Тип <see cref="IKeyedEntity" />.</typeparam>
		/// <typeparam name="TProperty">Тип значения свойства.</typeparam>
		/// <param name="entity">Ключевая сущность <see cref="IKeyedEntity" />.</param>
		/// <param name="expression">Выражение доступа к свойству.</param>
		/// <returns>Возвращает <see langword="true" />, если свойство было изменено, иначе <see langword="false" />.</returns>
		public static bool IsModified<T, TProperty>(this T entity, Expression<Func<T, TProperty>> expression) where T : IKeyedEntity =>
			entity.IsModified(entity.GetPropertyName(expression));
	}
}
