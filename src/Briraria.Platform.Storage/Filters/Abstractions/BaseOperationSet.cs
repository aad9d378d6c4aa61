namespace Briraria.Platform.Storage.Filters.Abstractions;

/// <summary>Базовый набор операций.</summary>
public abstract class BaseOperationSet;
