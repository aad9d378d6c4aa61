using System.ComponentModel.DataAnnotations.Schema;
using NpgsqlTypes;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;

namespace Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;

/// <summary>
/// A record for using as Oracle's key_record_X and key_X_record_X arrays.
/// </summary>
public record KeyRecord<T1,T2,T3,T4> : 
    IKeyRecord<T1,T2,T3,T4>,
    INullable,
    IOracleCustomType
{
    #region Oracle Attributes

    [OracleObjectMapping(nameof(Item1))]
    [PgName(nameof(Item1))]
    public T1 Item1 { get; set; }

    [OracleObjectMapping(nameof(Item2))]
    [PgName(nameof(Item2))]
    public T2 Item2 { get; set; }
    
    [OracleObjectMapping(nameof(Item3))]
    [PgName(nameof(Item3))]
    public T3 Item3 { get; set; }
    
    [OracleObjectMapping(nameof(Item4))]
    [PgName(nameof(Item4))]
    public T4 Item4 { get; set; }

    #endregion
    
    #region Special Constructors
    
    public KeyRecord() {}
    
    public KeyRecord(IKeyRecord<T1,T2,T3,T4> keyRecord) : this(keyRecord.Item1,keyRecord.Item2,keyRecord.Item3,keyRecord.Item4) {}
    
    public KeyRecord(T1 item1,T2 item2,T3 item3,T4 item4)
    {
        Item1 = item1;
        Item2 = item2;
        Item3 = item3;
        Item4 = item4;
    }
    
    public static KeyRecord<T1,T2,T3,T4> Null => new KeyRecord<T1,T2,T3,T4>{ IsNull = true };
    
    #endregion
    
    #region INullable Implementation
    
    [NotMapped]
    public bool IsNull { get; private init; }
    
    #endregion
    
    #region IOracleCustomType Implementation
    
    public void FromCustomObject(OracleConnection con,object udt)
    {
        if(null != Item1)
            OracleUdt.SetValue(con,udt,nameof(Item1),Item1);
        if(null != Item2)
            OracleUdt.SetValue(con,udt,nameof(Item2),Item2);
        if(null != Item3)
            OracleUdt.SetValue(con,udt,nameof(Item3),Item3);
        if(null != Item4)
            OracleUdt.SetValue(con,udt,nameof(Item4),Item4);
    }

    public void ToCustomObject(OracleConnection con,object udt)
    {
        Item1 = (T1)OracleUdt.GetValue(con,udt,nameof(Item1));
        Item2 = (T2)OracleUdt.GetValue(con,udt,nameof(Item2));
        Item3 = (T3)OracleUdt.GetValue(con,udt,nameof(Item3));
        Item4 = (T4)OracleUdt.GetValue(con,udt,nameof(Item4));
    }
    
    #endregion
    
    #region Ordinal Access
    
    [NotMapped]
    public int Length => (int)KeyRecordEnum.Length;
    
    public object GetValue(int ordinal)
    {
        return (KeyRecordEnum)ordinal switch
        {
            KeyRecordEnum.Item1 => Item1, 
            KeyRecordEnum.Item2 => Item2, 
            KeyRecordEnum.Item3 => Item3, 
            KeyRecordEnum.Item4 => Item4, 
            _ => throw new IndexOutOfRangeException(nameof(ordinal))
        };
    }

    enum KeyRecordEnum
    {
        Item1,
        Item2,
        Item3,
        Item4,
        Length
    }
    
    #endregion
}

/// <summary>
/// A record for using as Oracle's key_record_X and key_X_record_X arrays.
/// <code>
/// [
///     new() {Item1 = 1},
///     new() {Item1 = 2},
///     new() {Item1 = 3}
/// ]
/// </code>
/// </summary>
public record KeyRecord<T1,T2,T3,T4,T5> : 
    IKeyRecord<T1,T2,T3,T4,T5>,
    INullable,
    IOracleCustomType
{
    #region Oracle Attributes

    [OracleObjectMapping(nameof(Item1))]
    [PgName(nameof(Item1))]
    public T1 Item1 { get; set; }
    
    [OracleObjectMapping(nameof(Item2))]
    [PgName(nameof(Item2))]
    public T2 Item2 { get; set; }
    
    [OracleObjectMapping(nameof(Item3))]
    [PgName(nameof(Item3))]
    public T3 Item3 { get; set; }
    
    [OracleObjectMapping(nameof(Item4))]
    [PgName(nameof(Item4))]
    public T4 Item4 { get; set; }
    
    [OracleObjectMapping(nameof(Item5))]
    [PgName(nameof(Item5))]
    public T5 Item5 { get; set; }
    
    #endregion
    
    #region Special Constructors
    
    public KeyRecord() { }
    
    public KeyRecord(IKeyRecord<T1,T2,T3,T4,T5> keyRecord) : this(keyRecord.Item1,keyRecord.Item2,keyRecord.Item3,keyRecord.Item4,keyRecord.Item5) {}
    
    public KeyRecord(T1 item1,T2 item2,T3 item3,T4 item4,T5 item5)
    {
        Item1 = item1;
        Item2 = item2;
        Item3 = item3;
        Item4 = item4;
        Item5 = item5;
    }
    
    public static KeyRecord<T1,T2,T3,T4,T5> Null => new KeyRecord<T1,T2,T3,T4,T5> {IsNull = true};
    
    #endregion
    
    #region INullable Implementation
    
    [NotMapped]
    public bool IsNull { get; private init; }
    
    #endregion
    
    #region IOracleCustomType Implementation
    
    public void FromCustomObject(OracleConnection con,object udt)
    {
        if(null!=Item1)
            OracleUdt.SetValue(con,udt,nameof(Item1),Item1);
        if(null!=Item2)
            OracleUdt.SetValue(con,udt,nameof(Item2),Item2);
        if(null!=Item3)
            OracleUdt.SetValue(con,udt,nameof(Item3),Item3);
        if(null!=Item4)
            OracleUdt.SetValue(con,udt,nameof(Item4),Item4);
        if(null!=Item5)
            OracleUdt.SetValue(con,udt,nameof(Item5),Item5);
    }

    public void ToCustomObject(OracleConnection con,object udt)
    {
        Item1 = (T1)OracleUdt.GetValue(con,udt,nameof(Item1));
        Item2 = (T2)OracleUdt.GetValue(con,udt,nameof(Item2));
        Item3 = (T3)OracleUdt.GetValue(con,udt,nameof(Item3));
        Item4 = (T4)OracleUdt.GetValue(con,udt,nameof(Item4));
        Item5 = (T5)OracleUdt.GetValue(con,udt,nameof(Item5));
    }
    
    #endregion
    
    #region Ordinal Access
    
    [NotMapped]
    public int Length => (int)KeyRecordEnum.Length;
    
    public object GetValue(int ordinal)
    {
        return (KeyRecordEnum)ordinal switch
        {
            KeyRecordEnum.Item1 => Item1, 
            KeyRecordEnum.Item2 => Item2, 
            KeyRecordEnum.Item3 => Item3, 
            KeyRecordEnum.Item4 => Item4, 
            KeyRecordEnum.Item5 => Item5, 
            _ => throw new IndexOutOfRangeException(nameof(ordinal))
        };
    }

    enum KeyRecordEnum
    {
        Item1,
        Item2,
        Item3,
        Item4,
        Item5,
        Length
    }
    
    #endregion
}
