namespace Briraria.Platform.Storage.Filters.Abstractions;

/// <summary>Базовый набор операций для коллекций.</summary>
public abstract class CollectionOperationSet: BaseOperationSet;
