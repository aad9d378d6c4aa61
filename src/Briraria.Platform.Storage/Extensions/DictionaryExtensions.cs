using System.Collections.Generic;

namespace Briraria.Platform.Storage.Extensions
{
    /// <summary>
    /// Расширения для IDictionary.
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Получить значение. Если значения нет, вернётся стандартное (NULL).
        /// </summary>
        /// <param name="dictionary">Словарь.</param>
        /// <param name="key">Ключ.</param>
        public static TValue? GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            if (dictionary.TryGetValue(key, out TValue value))
                return value;

            return default;
        }

        /// <summary>
        /// Получить значение. Если значения нет, вернётся стандартное (NULL).
        /// </summary>
        /// <param name="dictionary">Словарь.</param>
        /// <param name="key">Ключ.</param>
        public static TValue? GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, object?> dictionary, TKey key)
        {
            if (dictionary.TryGetValue(key, out object? value))
                return (TValue?)value;

            return default;
        }
    }
}
