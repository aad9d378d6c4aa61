using System;
using System.Collections.Generic;
using System.Reflection;

namespace Briraria.Platform.Storage
{
	/// <summary>
	/// Поддержка стандартных методов Add, Remove, Clear для встроенных абстрактных классов IEnumerable.
	/// </summary>
	public static class EnumerableExtension
	{
		/// <summary>
		/// Добавляет указанный объект типа <typeparamref name="TElement" /> в конец коллекции. 
		/// </summary>
		/// <typeparam name="TElement">Тип элементов в последовательности.</typeparam>
		/// <param name="enumerable">Исходный объект <see cref="IEnumerable{T}" />.</param>
		/// <param name="element">Добавляемый элемент.</param>
		public static void Add<TElement>(this IEnumerable<TElement> enumerable, TElement element) => Invoke(enumerable, "Add", element);

		/// <summary>
		/// Удаляет первое вхождение указанного объекта из коллекции.
		/// </summary>
		/// <typeparam name="TElement">Тип элементов в последовательности.</typeparam>
		/// <param name="enumerable">Исходный объект <see cref="IEnumerable{T}" />.</param>
		/// <param name="element">Удаляемый элемент.</param>
		public static void Remove<TElement>(this IEnumerable<TElement> enumerable, TElement element) => Invoke(enumerable, "Remove", element);

		/// <summary>
		/// Удаляет все элементы из <see cref="System.Collections.Generic.ICollection{T}" />
		/// </summary>
		/// <typeparam name="TElement">Тип элементов в последовательности.</typeparam>
		/// <param name="enumerable">Исходный объект <see cref="IEnumerable{T}" />.</param>
		public static void Clear<TElement>(this IEnumerable<TElement> enumerable)
		{
			// The method is looked up on the runtime type, so only a public Clear is found. An
			// explicit interface implementation is not public, and then MissingMethodException is
			// thrown.
			var method = enumerable.GetType().GetMethod("Clear");
			if (method is null) throw new MissingMethodException(enumerable.GetType().Name, "Clear");
			method.Invoke(enumerable, null);
		}

		private static void Invoke<TElement>(IEnumerable<TElement> enumerable, string name, TElement element)
		{
			var type = enumerable.GetType();
			// GetMethod by name alone throws AmbiguousMatchException when the type has several
			// public overloads with this name.
			var method = type.GetMethod(name);
			if (method is null) throw new MissingMethodException(type.Name, name);
			// The element is passed as the single argument. The method's own return value, such as
			// a bool from Remove, is discarded.
			method.Invoke(enumerable, new object[] {element});
		}
	}
}
