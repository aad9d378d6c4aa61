using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters.OperationSets
{
    /// <summary>
    /// Универсальный набор операций для односторонней связи "многие к одному" или "один к одному".
    /// У одного объекта целевого класса может быть только один родительский объект данного класса.
    /// В таблице SQL сущности целевого типа хранится поле с внешним ключом, ссылающимся на сущность родительского класса.
    /// </summary>
    /// <typeparam name="TFilter">Базовый класс родительской сущности.</typeparam>
    public class XToOneOperationSet<TFilter> : XToOneOperationSet where TFilter : QueryFilter
    {
        /// <summary>
        /// Фильтр для сравнения на значения свойств связанного объекта.
        /// </summary>
        public TFilter Matches { get; set; }
    }
}
