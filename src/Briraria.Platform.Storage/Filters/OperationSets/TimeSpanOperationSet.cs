using System;
using Briraria.Platform.Storage.Filters.Abstractions;

namespace Briraria.Platform.Storage.Filters.OperationSets
{
    /// <summary>
    /// Набор операций сравнение для интервалов времени.
    /// </summary>
    public class TimeSpanOperationSet : GreaterLessInOperationSet<TimeSpan?, TimeSpan>
    {
    }
}
