using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Briraria.Platform.Storage.Filters.FilterItems
{
    /// <summary>
    /// Определяет базовый фильтр-элемент, не связанный с конретной реализацией условия фильтрации
    /// или с тем, к чему фильтр может применяться.
    /// </summary>
    public abstract class FilterItem
    {
        /// <summary>
        /// Инициализировать экземпляр класса, определив его как базовый узел фильтр-элементов.
        /// </summary>
        /// <param name="entityProperty">Тип свойства сущности, которое будет сравниваться фильтром.</param>
        /// <param name="parent">Элемент-родитель данного элемента во фильтре.</param>
        /// <param name="collectionDeepnessLevel">
        /// Текущий уровень погружения в коллекции при рекурсивном формировании фильтра.
        /// </param>
        public FilterItem(PropertyInfo entityProperty, FilterItem parent, int collectionDeepnessLevel)
        {
            // Only stores the arguments. Derived constructors build the children after this runs,
            // so AndItems is still empty here.
            EntityProperty = entityProperty;
            CollectionDeepnessLevel = collectionDeepnessLevel;
            Parent = parent;
        }

        /// <summary>
        /// Тип свойства сущности, которое будет сравниваться фильтром. 
        /// </summary>
        public PropertyInfo EntityProperty { get; set; }

        /// <summary>
        /// Перечисление фильтр-элементов, при операции And. Фильтры в коллекции схлопываются по And.
        /// </summary>
        public List<FilterItem> AndItems { get; private set; } = new List<FilterItem>();

        /// <summary>
        /// Уровень вложенности в коллекции. Необходим для формирования правильной цепочки оборачивания LambdaExpression
        /// в вызовы Select для работы с коллекциями. Т.е., если есть связь A-(B)-(C), то при фильтрации C необходимо обернуть
        /// операции со свойством EntityProperty выражением типа A.Select(x=>x.B).Select(x=>EntityProperty).
        /// </summary>
        public int CollectionDeepnessLevel { get; }

        /// <summary>
        /// Возможность игнорирования фильтра.
        /// </summary>
        public bool SkipFilter { get; set; }

        /// <summary>
        /// Возвращает флаг проверки всего дерева фильтр-элемента, если есть полнотекстовые фильтры
        /// </summary>
        public bool TreeContainsFullText { get; protected set;}

        /// <summary>
        /// Получить перечисление вложенных фильтр-элементов.
        /// </summary>
        public abstract IEnumerable<FilterItem> ChildrenDeep { get; }

        /// <summary>
        /// Получить перечисление вложенных фильтр-элементов, начиная с текущего узла.
        /// </summary>
        public IEnumerable<FilterItem> CurrentAndChildrenDeep
        {
            get
            {
                // The node itself comes first, then its descendants in the order ChildrenDeep
                // yields them. The iterator is lazy, so it reflects the tree as it is when
                // enumerated.
                yield return this;
                foreach (var c in ChildrenDeep)
                    yield return c;
            }
        }

        /// <summary>
        /// Получить перечисление вложенных фильтр-элементов только из коллекции And.
        /// </summary>
        protected IEnumerable<FilterItem> ChildrenDeepFromAndItems
        {
            get
            {
                // Pre-order walk over AndItems only: each child comes before its own subtree. Or
                // children kept by a derived type are not visited.
                foreach (var item in AndItems)
                {
                    yield return item;
                    foreach (var c in item.ChildrenDeep)
                        yield return c;
                }
            }
        }
        
        /// <summary>
        /// Элемент-родитель данного элемента во фильтре
        /// </summary>
        public FilterItem Parent { get; }

        /// <summary>
        /// Получить перечисление родительских фильтр-элементов.
        /// </summary>
        public IEnumerable<FilterItem> ParentsTowardsRoot
        {
            get
            {
                // Yields the nearest parent first and the root last; for the root itself nothing
                // is yielded. Each level re-enters this iterator recursively.
                if (Parent != null)
                {
                    yield return Parent;
                    foreach (var parent in Parent.ParentsTowardsRoot)
                        yield return parent;
                }
            }
        }

        /// <summary>
        /// Заполняет флаг проверки всего дерева фильтр-элемента, если есть полнотекстовые фильтры
        /// </summary>
        public virtual bool RecalculateTreeContainsFullText()
        {
            // Recomputes the flag of every descendant through its own override and stores the
            // result. A node with no children gets false. Any stops at the first true, so
            // descendants after it keep their previous flag.
            return TreeContainsFullText = ChildrenDeep.Any(i => i.RecalculateTreeContainsFullText());
        }

    }
}
