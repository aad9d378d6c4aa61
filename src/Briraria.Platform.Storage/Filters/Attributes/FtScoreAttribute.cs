namespace Briraria.Platform.Storage.Filters.Attributes;

/// <summary>Атрибут FtScore для фильтра.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class FtScoreAttribute : Attribute
{
    /// <summary>Тип класса, в котором объявлен метод, который будет получать выражение (лямбда-объект)
    /// в качестве условия для связанной сущности.</summary>
    public Type DeclaringType { get; }
    
    /// <summary>Имя метода для создания выражения (лямбда-объекта) в качестве условия для связанной сущности.</summary>
    public string JoinMethodName { get; }
    
    /// <summary>Тип ключа, по которому происходит объединение коллекции с таблицей полнотекстового поиска.</summary>
    public Type KeyRecordType { get; }
    
    /// <summary>Имя свойства FtScore.</summary>
    public string FtScorePropertyName { get; }
    
    /// <summary>Тип контекста.</summary>
    public Type DbContextType { get; }
    
    /// <summary>Создаёт экземпляр атрибута.</summary>
    public FtScoreAttribute(Type declaringType, string joinMethodName, 
        Type dbContextType, Type keyRecordType, string ftScorePropertyName)
    {
        // Constructor arguments go in the order declaringType, joinMethodName, dbContextType,
        // keyRecordType, ftScorePropertyName. The assignments below follow a different order, so
        // positional usages must follow the parameter list. No argument is checked for null.
        DeclaringType = declaringType;
        JoinMethodName = joinMethodName;
        KeyRecordType = keyRecordType;
        FtScorePropertyName = ftScorePropertyName;
        DbContextType = dbContextType;
    }
}
