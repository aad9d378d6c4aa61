namespace Briraria.Platform.Storage.Filters.Abstractions;

/// <summary>Набор простых операций для как правило примитивных или строчных типов свойства или их обёрткой;
/// abstract, т.к. подразумевает использование в наследниках.</summary>
public abstract class SimpleOperationSet: BaseOperationSet;
