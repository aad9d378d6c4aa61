using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters.OperationSets
{
    /// <summary>
    /// Набор операций сравнение для строковых значений.
    /// </summary>
    public class StringOperationSet : SimpleOperationSet, IEqualityOperationSet<string>, IInOperationSet<string>
    {
        /// <inheritdoc />
        [OperationType(OperationType.Equal)]
        public ComparisonTargetSet<string> Equal { get; set; }

        /// <inheritdoc />
        [OperationType(OperationType.NotEqual)]
        public ComparisonTargetSet<string> NotEqual { get; set; }

        /// <summary>
        /// Находится ли в строковом поле подстрока, или эквивалент.
        /// </summary>
        [OperationType(OperationType.Contains)]
        public ComparisonTargetSet<string> Contains { get; set; }

        /// <summary>
        /// Не находится ли в строковом поле подстрока, или эквивалент.
        /// </summary>
        [OperationType(OperationType.NotContains)]
        public ComparisonTargetSet<string> NotContains { get; set; }

        /// <summary>
        /// Находится ли вначале строкового поля подстрока, или эквивалент.
        /// </summary>
        [OperationType(OperationType.StartsWith)]
        public ComparisonTargetSet<string> StartsWith { get; set; }

        /// <summary>
        /// Не находится ли вначале строкового поля подстрока, или эквивалент.
        /// </summary>
        [OperationType(OperationType.NotStartsWith)]
        public ComparisonTargetSet<string> NotStartsWith { get; set; }

        /// <summary>
        /// Находится ли в конце строкового поля подстрока, или эквивалент.
        /// </summary>
        [OperationType(OperationType.EndsWith)]
        public ComparisonTargetSet<string> EndsWith { get; set; }

        /// <summary>
        /// Не находится ли в конце строкового поля подстрока, или эквивалент.
        /// </summary>
        [OperationType(OperationType.NotEndsWith)]
        public ComparisonTargetSet<string> NotEndsWith { get; set; }

        /// <summary>
        /// Метод Like получает строку для сравнения и строку шаблона, которая содержит тестовое выражение search, за
        /// которым необязательно следуют последовательности Transact-SQL.
        /// </summary>
        [OperationType(OperationType.Like)]
        public ComparisonTargetSet<string> Like { get; set; }

        /// <summary>
        /// Метод NotLike получает строку для сравнения и строку шаблона, которая содержит тестовое выражение search, за
        /// которым необязательно следуют последовательности Transact-SQL.
        /// </summary>
        [OperationType(OperationType.NotLike)]
        public ComparisonTargetSet<string> NotLike { get; set; }

        /// <inheritdoc />
        [OperationType(OperationType.In)]
        public ComparisonTargetSetList<string> In { get; set; }

        /// <inheritdoc />
        [OperationType(OperationType.NotIn)]
        public ComparisonTargetSetList<string> NotIn { get; set; }


        /// <summary>
        /// Полнотекстовый поиск.
        /// </summary>
        [OperationType(OperationType.FullText)]
        public FullTextTargetSet FullText { get; set; }
    }
}
