/*
 * Turns full-text search hits into typed key records, either as a lazy sequence or as a dictionary
 * that maps each key record back to its hit. GetKeyRecordType picks a closed KeyRecord type from
 * the unwrapped key property types. GetKeyRecordFactory builds a matching factory, which converts
 * an object array into that record. Delegates extract the argument array from each hit: either the
 * raw PrimaryKeyValue for one key, or a dictionary lookup per key property. An optional score or
 * rank is appended as the last argument.
 */
using System.Collections;
using System.Reflection;
using Briraria.Platform.Common.Extensions;
using Briraria.Platform.Storage.Comparision;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.FullText;

namespace Briraria.Platform.Storage.Filters.Extensions;

/// <summary>Методы расширения для <see cref="FullTextResultHit"/>.</summary>
public static class FullTextResultHitExtensions
{
    /// <summary>
    /// Appended as the last generic argument when a score column is requested, so the score is
    /// always converted to double.
    /// </summary>
    private static readonly Type ScoreType = typeof(double);
    /// <summary>
    /// Non-generic entry point that resolves the record type at run time. For example, a single int
    /// key with withFtScore builds KeyRecord&lt;int,double&gt; and a
    /// KeyRecordFactory&lt;KeyRecord&lt;int,double&gt;,int,double&gt;. It then invokes the generic
    /// GetKeyRecords through reflection with that type.
    /// </summary>
    public static IEnumerable<IKeyRecord> GetIKeyRecords(
        this IEnumerable<FullTextResultHit> fullTextResultHits,
        IReadOnlyList<PropertyInfo> keyProperties,
        bool withFtScore = false,
        bool ftScoreIsRowNumber = false)
    {
        var recordType = GetKeyRecordType(keyProperties, withFtScore);
        // The factory is created through reflection because TFtRecord is only known as a Type
        // here; dynamic lets it be passed on as an argument.
        dynamic keyRecordFactory = typeof(FullTextResultHitExtensions)
            .GetMethod(nameof(GetKeyRecordFactory), BindingFlags.Static | BindingFlags.Public)
            !.MakeGenericMethod(recordType)
            .Invoke(null, [keyProperties, withFtScore]);
        
        // GetMethod without binding flags finds only the public overload, so the private overloads
        // with the same name are not picked.
        return (IEnumerable<IKeyRecord>)typeof(FullTextResultHitExtensions)
            .GetMethod(nameof(GetKeyRecords))!
            .MakeGenericMethod(recordType)
            .Invoke(null, [fullTextResultHits, keyProperties, keyRecordFactory, withFtScore, ftScoreIsRowNumber])!;
    }
    
    public static IEnumerable<TKeyRecord> GetKeyRecords<TKeyRecord>(
        this IEnumerable<FullTextResultHit> fullTextResultHits,
        IReadOnlyList<PropertyInfo> keyProperties,
        IKeyRecordFactory<TKeyRecord> keyRecordFactory,
        bool withFtScore,
        bool ftScoreIsRowNumber) where TKeyRecord : class, IKeyRecord
    {
        // The sequence is lazy in both branches; hits are read only when the caller enumerates.
        return withFtScore 
            ? GetKeyRecords(fullTextResultHits, keyProperties, keyRecordFactory, ftScoreIsRowNumber) 
            : GetKeyRecords(fullTextResultHits, keyProperties, keyRecordFactory);
    }
    
    private static IEnumerable<TKeyRecord> GetKeyRecords<TKeyRecord>(
        IEnumerable<FullTextResultHit> fullTextResultHits,
        IReadOnlyList<PropertyInfo> keyProperties,
        IKeyRecordFactory<TKeyRecord> keyRecordFactory) where TKeyRecord : class, IKeyRecord
    {
        // With one key property, PrimaryKeyValue is used as is. With several, it must be a
        // dictionary, and hits whose value is not one are skipped.
        var returnDelegate = keyProperties.Count == 1 
            ? GetArgumentObjects()
            : GetArgumentObjects(keyProperties);
        
        foreach (var fullTextResultHit in fullTextResultHits)
        {
            var argument = returnDelegate(fullTextResultHit);
            if (argument == null) continue;
            yield return keyRecordFactory.CreateKeyRecord(argument);
        }
    }
    
    private static IEnumerable<TKeyRecord> GetKeyRecords<TKeyRecord>(
        IEnumerable<FullTextResultHit> fullTextResultHits,
        IReadOnlyList<PropertyInfo> keyProperties,
        IKeyRecordFactory<TKeyRecord> keyRecordFactory,
        bool ftScoreIsRowNumber) where TKeyRecord : class, IKeyRecord
    {
        // As a row number, the score is the zero-based position among hits that produced
        // arguments; otherwise a missing Score becomes 0.
        var getScore = ftScoreIsRowNumber ? (_, i) => i : new Func<FullTextResultHit, int, double>((hit, _) => hit.Score ?? 0);
        
        var returnDelegate = keyProperties.Count == 1 
            ? GetArgumentObjectsWithFtScore(getScore)
            : GetArgumentObjectsWithFtScore(keyProperties, getScore);
        
        // index advances only after a hit yields arguments, so skipped hits leave no gaps in the
        // numbering: hits A, skipped, B get 0 and 1.
        var index = 0;
        foreach (var fullTextResultHit in fullTextResultHits)
        {
            var arguments = returnDelegate(fullTextResultHit, index);
            if (arguments == null) continue;
            index++;
            yield return keyRecordFactory.CreateKeyRecord(arguments);
        }
    }
    
    /// <summary>
    /// Builds a lookup from key record to hit. With asDenseRank the score is a dense rank over
    /// SortValues instead of Score, so hits must arrive in sort order for the rank to mean
    /// anything.
    /// </summary>
    public static Dictionary<TKeyRecord, FullTextResultHit> 
        GetDictionaryKeyRecordAndFullTextResultHitGeneric<TKeyRecord>(
        this IEnumerable<FullTextResultHit> fullTextResultHits,
        IEnumerable<PropertyInfo> keyProperties,
        bool asDenseRank,
        IKeyRecordFactory<TKeyRecord> keyRecordFactory) where TKeyRecord : class, IKeyRecord
    {
        // Captured by the rank lambda and mutated per call, so the delegate is only valid for this
        // single enumeration.
        object[] lastSortValues = Array.Empty<object>();
        var currentDenseRank = 0;
        
        var getScore = asDenseRank 
            ? new Func<FullTextResultHit, double>(hit =>
            {
                // The rank rises only when SortValues differ from the previous hit. For example,
                // [5],[5],[3] yield 1,1,2: the first hit differs from the empty start array.
                var denseRank = !lastSortValues.SequenceEqual(hit.SortValues) ? ++currentDenseRank : currentDenseRank;
                lastSortValues = hit.SortValues!;
                return denseRank;
            }) 
            : hit => hit.Score ?? 0;
        
        var returnDelegate = keyProperties.Count() == 1 
            ? GetArgumentObjectsWithFtScore(getScore)
            : GetArgumentObjectsWithFtScore(keyProperties, getScore);
        
        var result = new Dictionary<TKeyRecord, FullTextResultHit>();
        foreach (var fullTextResultHit in fullTextResultHits)
        {
            var arguments = returnDelegate(fullTextResultHit);
            // TryAdd keeps the first hit for a duplicate key record and ignores later ones.
            result.TryAdd(keyRecordFactory.CreateKeyRecord(arguments), fullTextResultHit);
        }
        
        return result;
    }
    
    /// <summary>
    /// For a single key, the hit's PrimaryKeyValue itself is the only argument.
    /// </summary>
    private static Func<FullTextResultHit, object[]> GetArgumentObjects() =>
        fullTextResultHit => [fullTextResultHit.PrimaryKeyValue];
    
    private static Func<FullTextResultHit, object?[]?> GetArgumentObjects(IReadOnlyList<PropertyInfo> keyProperties) =>
        fullTextResultHit =>
        {
            // ReSharper disable once HeapView.SlowAllocation.EnumeratorAllocation
            if (fullTextResultHit.PrimaryKeyValue is IDictionary<string, object?> primaryKeyValueDictionary)
            {
                // Argument order follows keyProperties, which must match the generic argument
                // order of the factory.
                return keyProperties.Select(prop => GetValue(primaryKeyValueDictionary, prop)).ToArray();
            }
            return null;
        };
    
    private static Func<FullTextResultHit, int, object[]> GetArgumentObjectsWithFtScore(
        Func<FullTextResultHit, int, double> getScore) =>
        (fullTextResultHit, index) =>
        {
            // The score sits after the key, matching the score type appended last in
            // GetKeyRecordFactory.
            return [fullTextResultHit.PrimaryKeyValue, getScore(fullTextResultHit, index)];
        };
    
    private static Func<FullTextResultHit, int, object?[]?> GetArgumentObjectsWithFtScore(
        IEnumerable<PropertyInfo> keyProperties, 
        Func<FullTextResultHit, int, double> getScore) =>
        (fullTextResultHit, index) =>
        {
            // Returning null signals the caller to skip this hit rather than fail.
            if (fullTextResultHit.PrimaryKeyValue is not IDictionary<string, object?> primaryKeyValueDictionary)
                return null;
            
            var arguments = keyProperties
                .Select(prop => GetValue(primaryKeyValueDictionary, prop))
                .ToList();
            
            arguments.Add(getScore(fullTextResultHit, index));
            return arguments.ToArray();
        };
    
    private static Func<FullTextResultHit, object[]> GetArgumentObjectsWithFtScore(
        Func<FullTextResultHit, double> getScore) =>
        fullTextResultHit => [fullTextResultHit.PrimaryKeyValue, getScore(fullTextResultHit)];
    
    private static Func<FullTextResultHit, object?[]?> GetArgumentObjectsWithFtScore(
        IEnumerable<PropertyInfo> keyProperties, Func<FullTextResultHit, double> getScore) =>
        fullTextResultHit =>
        {
            if (fullTextResultHit.PrimaryKeyValue is not IDictionary<string, object?> primaryKeyValueDictionary)
                return null;
            
            var arguments = keyProperties
                .Select(prop => GetValue(primaryKeyValueDictionary, prop))
                .ToList();
            
            arguments.Add(getScore(fullTextResultHit));
            return arguments.ToArray();
        };

    /// <summary>Фабрика для создания объекта типа <see cref="IKeyRecord"/> с заданным набором аргументов.</summary>
    public static IKeyRecordFactory<TFtRecord> GetKeyRecordFactory<TFtRecord>(
        IReadOnlyList<PropertyInfo> keyProperties, 
        bool withFtScore) where TFtRecord : class, IKeyRecord
    {
        // An empty key list yields null instead of a factory.
        if (!keyProperties.Any()) return null;
        var resultGenericArguments = keyProperties
            .Select(k => k.PropertyType.UnwrapNullableType())
            // ReSharper disable once HeapView.SlowAllocation.EnumeratorAllocation
            .ToList();
        
        // TFtRecord is the first generic argument, so counts 2 to 5 mean one to four record
        // values, the score included.
        resultGenericArguments.Insert(0, typeof(TFtRecord));
        
        if (withFtScore) resultGenericArguments.Add(ScoreType);
        
        var factoryType = resultGenericArguments.Count switch
        {
            2 => typeof(KeyRecordFactoryOfType.KeyRecordFactory<,>),
            3 => typeof(KeyRecordFactoryOfType.KeyRecordFactory<,,>),
            4 => typeof(KeyRecordFactoryOfType.KeyRecordFactory<,,,>),
            5 => typeof(KeyRecordFactoryOfType.KeyRecordFactory<,,,,>),
            _ => throw new ArgumentOutOfRangeException()
        };
        var resultFactoryType = factoryType.MakeGenericType(resultGenericArguments.ToArray());
        // Each factory creates a KeyRecord of its own value types and casts it with as. A
        // TFtRecord of any other type therefore makes CreateKeyRecord return null.
        return (IKeyRecordFactory<TFtRecord>)Activator.CreateInstance(resultFactoryType)!;
    }
    
    /// <summary>
    /// Returns the closed KeyRecord type for the key types plus an optional double score. It
    /// supports one to four values in total, or null for no keys.
    /// </summary>
    private static Type GetKeyRecordType(IReadOnlyList<PropertyInfo> keyProperties,
        bool withFtScore = false)
    {
        if (!keyProperties.Any()) return null;
        var resultGenericArguments = keyProperties
            .Select(k => k.PropertyType.UnwrapNullableType())
            // ReSharper disable once HeapView.SlowAllocation.EnumeratorAllocation
            .ToList();
        if (withFtScore) resultGenericArguments.Add(ScoreType);
        
        var factoryType = resultGenericArguments.Count switch
        {
            1 => typeof(KeyRecord<>),
            2 => typeof(KeyRecord<,>),
            3 => typeof(KeyRecord<,,>),
            4 => typeof(KeyRecord<,,,>),
            _ => throw new ArgumentOutOfRangeException()
        };
        return factoryType.MakeGenericType(resultGenericArguments.ToArray());
    }
    
    /// <summary>
    /// Looks up the key by the property name after ToFirstLetterLowerCase; a missing entry throws
    /// rather than producing a partial key.
    /// </summary>
    private static object? GetValue(IDictionary<string, object?> primaryKeyValueDictionary, PropertyInfo propertyInfo)
    {
        if (primaryKeyValueDictionary.TryGetValue(propertyInfo.Name.ToFirstLetterLowerCase(), out var value))
        {
            return value;
        }
        throw new Exception($"Не удалось определить значение свойства {propertyInfo.Name}");
    }
}

/// <summary>Фабрика типизированных ключевых объектов (<see cref="IKeyRecord"/>).</summary>
internal class KeyRecordFactoryOfType
{
    /// <summary>
    /// Every factory converts each argument with Convert.ChangeType, so a value stored as long can
    /// fill an int key. A value that cannot be converted throws.
    /// </summary>
    internal class KeyRecordFactory<TFtRecord, T>: IKeyRecordFactory<TFtRecord>
        where TFtRecord: class, IKeyRecord
    {
        public TFtRecord? CreateKeyRecord(object?[] args) => 
            new KeyRecord<T>((T)Convert.ChangeType(args[0], typeof(T))!) as TFtRecord;
    }
    
    internal class KeyRecordFactory<TFtRecord, T1, T2>: IKeyRecordFactory<TFtRecord>
        where TFtRecord: class, IKeyRecord
    {
        public TFtRecord? CreateKeyRecord(object?[] args) => 
            new KeyRecord<T1, T2>((T1)Convert.ChangeType(args[0], typeof(T1))!, (T2)Convert.ChangeType(args[1], typeof(T2))!) as TFtRecord;
    }
    
    internal class KeyRecordFactory<TFtRecord, T1, T2, T3>: IKeyRecordFactory<TFtRecord>
        where TFtRecord: class, IKeyRecord
    {
        public TFtRecord? CreateKeyRecord(object?[] args) => 
            new KeyRecord<T1, T2, T3>((T1)Convert.ChangeType(args[0], typeof(T1))!, (T2)Convert.ChangeType(args[1], typeof(T2))!, (T3)Convert.ChangeType(args[2], typeof(T3))!) as TFtRecord;
    }
    
    internal class KeyRecordFactory<TFtRecord, T1, T2, T3, T4>: IKeyRecordFactory<TFtRecord>
        where TFtRecord: class, IKeyRecord
    {
        public TFtRecord? CreateKeyRecord(object?[] args) => 
            new KeyRecord<T1, T2, T3, T4>((T1)Convert.ChangeType(args[0], typeof(T1))!, (T2)Convert.ChangeType(args[1], typeof(T2))!, (T3)Convert.ChangeType(args[2], typeof(T3))!, (T4)Convert.ChangeType(args[3], typeof(T4))!) as TFtRecord;
    }
}
