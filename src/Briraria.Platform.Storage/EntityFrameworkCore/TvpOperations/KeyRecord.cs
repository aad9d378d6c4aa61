/*
 * Generic records hold one to five typed columns, Item1 through Item5, and are used as
 * table-valued parameter rows. Through IOracleCustomType, FromCustomObject writes the non-null
 * items into an Oracle object, and ToCustomObject reads each attribute back by the same name.
 * PgName attributes give the PostgreSQL composite field names. Length and GetValue expose the
 * columns by zero-based ordinal, so a caller can walk any arity the same way, and the static Null
 * property yields a row whose IsNull flag is set.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using NpgsqlTypes;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;

namespace Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;

#region KeyRecord<T1>

/// <summary>
/// Represents the TVP sql type for a single column.
/// </summary>
/// <typeparam name="T1">Type of the first column of the TVP sql type.</typeparam>
public record KeyRecord<T1> : IKeyRecord<T1>, IKeyRecord, INullable, IOracleCustomType
{
    /// <summary>Initializes a new instance of the <see cref="KeyRecord{T1}"/> class.</summary>
    public KeyRecord() { }
    /// <summary>Initializes a new instance of the <see cref="KeyRecord{T1}"/> class.</summary>
    public KeyRecord(IKeyRecord<T1> keyRecord) : this(keyRecord.Item1)
    {
    }
    /// <summary>Initializes a new instance of the <see cref="KeyRecord{T1}"/> class.</summary>
    public KeyRecord(T1 item1)
    {
        // The copy constructor chains here, so both paths assign the column through the same
        // property.
        Item1 = item1;
    }
    /// <summary>
    /// Represents a <see cref="KeyRecord{T1}"/> instance that is null.
    /// </summary>
    public static KeyRecord<T1> Null
    {
        get
        {
            // Each read builds a new instance with IsNull true and Item1 left at default. Record
            // value equality compares the fields, so two Null results compare equal.
            return new KeyRecord<T1> { IsNull = true };
        }
    }
    T1 _Column1;
    [OracleObjectMapping("Item1")]
    [global::NpgsqlTypes.PgName("Item1")]
    public T1 Item1
    {
        get { return _Column1; }
        set { _Column1 = value; }
    }

    bool _isNull;
    /// <summary>
    /// NotMapped keeps the flag out of the Entity Framework model, so it never becomes a column of
    /// the TVP type.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public bool IsNull
    {
        get { return _isNull; }
        // The private init means IsNull can only be set inside the record, which here happens only
        // through Null.
        private init { _isNull = value; }
    }

    #region IOracleCustomType Members

    public void FromCustomObject(OracleConnection con, object udt)
    {
        // With an unconstrained T1 that is a non-nullable value type, this check always passes, so
        // an int 0 is still written. Only a null reference or a null Nullable value leaves the
        // attribute unset.
        if (this.Item1 != null)
            OracleUdt.SetValue(con, udt, "Item1", this.Item1);
    }

    public void ToCustomObject(OracleConnection con, object udt)
    {
        // The object returned for the attribute is cast straight to T1. A boxed value of another
        // type, e.g. a decimal when T1 is int, throws InvalidCastException.
        this.Item1 = (T1)OracleUdt.GetValue(con, udt, "Item1");
    }

    #endregion
    #region IKeyRecord Members
    /// <summary>
    /// NotMapped keeps Length out of the model. Its value bounds GetValue: valid ordinals run from
    /// 0 to Length - 1.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public int Length
    {
        get
        {
            return 1;
        }
    }

    /// <summary>
    /// Returns the column boxed as object. Ordinal 0 gives Item1, and any other value, negative
    /// included, throws.
    /// </summary>
    public object GetValue(int ordinal)
    {
        switch (ordinal)
        {
            case (0):
                return this.Item1;
            default:
                // The exception message is the literal text "ordinal", not the value that was
                // passed.
                throw new System.IndexOutOfRangeException("ordinal");
        }
    }
    #endregion
}
#endregion

#region KeyRecord<T1, T2>

/// <summary>
/// Represents the TVP sql type for 2 column(s).
/// </summary>
/// <typeparam name="T1">Type of the first column of the TVP sql type.</typeparam>
/// <typeparam name="T2">Type of the second column of the TVP sql type.</typeparam>
public record KeyRecord<T1, T2> : IKeyRecord<T1, T2>, IKeyRecord, INullable, IOracleCustomType
{
    /// <summary>Initializes a new instance of the <see cref="KeyRecord{T1, T2}"/> class.</summary>
    public KeyRecord() { }
    /// <summary>Initializes a new instance of the <see cref="KeyRecord{T1, T2}"/> class.</summary>
    public KeyRecord(IKeyRecord<T1, T2> keyRecord) : this(keyRecord.Item1, keyRecord.Item2)
    {
    }
    /// <summary>Initializes a new instance of the <see cref="KeyRecord{T1, T2}"/> class.</summary>
    public KeyRecord(T1 item1, T2 item2)
    {
        Item1 = item1;
        Item2 = item2;
    }
    /// <summary>
    /// Represents a <see cref="KeyRecord{T1, T2}"/> instance that is null.
    /// </summary>
    public static KeyRecord<T1, T2> Null
    {
        get
        {
            // Both columns stay at their defaults. Only IsNull tells this row apart from one built
            // with default values.
            return new KeyRecord<T1, T2> { IsNull = true };
        }
    }
    T1 _Column1;
    [OracleObjectMapping("Item1")]
    [global::NpgsqlTypes.PgName("Item1")]
    public T1 Item1
    {
        get { return _Column1; }
        set { _Column1 = value; }
    }
    T2 _Column2;
    [OracleObjectMapping("Item2")]
    [global::NpgsqlTypes.PgName("Item2")]
    public T2 Item2
    {
        get { return _Column2; }
        set { _Column2 = value; }
    }

    bool _isNull;
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public bool IsNull
    {
        get { return _isNull; }
        private init { _isNull = value; }
    }

    #region IOracleCustomType Members

    /// <summary>
    /// Each item is checked on its own, so a null Item1 does not stop Item2 from being written.
    /// </summary>
    public void FromCustomObject(OracleConnection con, object udt)
    {
        if (this.Item1 != null)
            OracleUdt.SetValue(con, udt, "Item1", this.Item1);
        if (this.Item2 != null)
            OracleUdt.SetValue(con, udt, "Item2", this.Item2);
    }

    public void ToCustomObject(OracleConnection con, object udt)
    {
        // The attributes are read in column order, and a failed cast on Item1 stops the method
        // before Item2 is assigned.
        this.Item1 = (T1)OracleUdt.GetValue(con, udt, "Item1");
        this.Item2 = (T2)OracleUdt.GetValue(con, udt, "Item2");
    }

    #endregion
    #region IKeyRecord Members
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public int Length
    {
        get
        {
            return 2;
        }
    }

    /// <summary>
    /// Ordinals 0 and 1 map to Item1 and Item2, and 2 or more throws, which matches a Length of 2.
    /// </summary>
    public object GetValue(int ordinal)
    {
        switch (ordinal)
        {
            case (0):
                return this.Item1;
            case (1):
                return this.Item2;
            default:
                throw new System.IndexOutOfRangeException("ordinal");
        }
    }
    #endregion
}
#endregion

#region KeyRecord<T1, T2, T3>

/// <summary>
/// Represents the TVP sql type for 3 column(s).
/// </summary>
/// <typeparam name="T1">Type of the first column of the TVP sql type.</typeparam>
/// <typeparam name="T2">Type of the second column of the TVP sql type.</typeparam>
/// <typeparam name="T3">Type of the third column of the TVP sql type.</typeparam>
public record KeyRecord<T1, T2, T3> : IKeyRecord<T1, T2, T3>, IKeyRecord, INullable, IOracleCustomType
{
    /// <summary>Initializes a new instance of the <see cref="KeyRecord{T1, T2, T3}"/> class.</summary>
    public KeyRecord() { }
    /// <summary>Initializes a new instance of the <see cref="KeyRecord{T1, T2, T3}"/> class.</summary>
    public KeyRecord(IKeyRecord<T1, T2, T3> keyRecord) : this(keyRecord.Item1, keyRecord.Item2, keyRecord.Item3)
    {
    }
    /// <summary>Initializes a new instance of the <see cref="KeyRecord{T1, T2, T3}"/> class.</summary>
    public KeyRecord(T1 item1, T2 item2, T3 item3)
    {
        Item1 = item1;
        Item2 = item2;
        Item3 = item3;
    }
    /// <summary>
    /// Represents a <see cref="KeyRecord{T1, T2, T3}"/> instance that is null.
    /// </summary>
    public static KeyRecord<T1, T2, T3> Null
    {
        get
        {
            // As with the other arities, the Null instance carries default values in all three
            // columns.
            return new KeyRecord<T1, T2, T3> { IsNull = true };
        }
    }
    T1 _Column1;
    [OracleObjectMapping("Item1")]
    [global::NpgsqlTypes.PgName("Item1")]
    public T1 Item1
    {
        get { return _Column1; }
        set { _Column1 = value; }
    }
    T2 _Column2;
    [OracleObjectMapping("Item2")]
    [global::NpgsqlTypes.PgName("Item2")]
    public T2 Item2
    {
        get { return _Column2; }
        set { _Column2 = value; }
    }
    T3 _Column3;
    [OracleObjectMapping("Item3")]
    [global::NpgsqlTypes.PgName("Item3")]
    public T3 Item3
    {
        get { return _Column3; }
        set { _Column3 = value; }
    }

    bool _isNull;
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public bool IsNull
    {
        get { return _isNull; }
        private init { _isNull = value; }
    }

    #region IOracleCustomType Members

    /// <summary>
    /// The attribute names passed here must match the OracleObjectMapping names on the properties,
    /// because both refer to the same object attributes.
    /// </summary>
    public void FromCustomObject(OracleConnection con, object udt)
    {
        if (this.Item1 != null)
            OracleUdt.SetValue(con, udt, "Item1", this.Item1);
        if (this.Item2 != null)
            OracleUdt.SetValue(con, udt, "Item2", this.Item2);
        if (this.Item3 != null)
            OracleUdt.SetValue(con, udt, "Item3", this.Item3);
    }

    /// <summary>
    /// A returned value that cannot be cast to its column type throws before the later items are
    /// read, leaving those columns unchanged.
    /// </summary>
    public void ToCustomObject(OracleConnection con, object udt)
    {
        this.Item1 = (T1)OracleUdt.GetValue(con, udt, "Item1");
        this.Item2 = (T2)OracleUdt.GetValue(con, udt, "Item2");
        this.Item3 = (T3)OracleUdt.GetValue(con, udt, "Item3");
    }

    #endregion
    #region IKeyRecord Members
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public int Length
    {
        get
        {
            return 3;
        }
    }

    /// <summary>
    /// Ordinal 2 is the last valid index. Ordinal 3 and above, or any negative value, reaches the
    /// default branch and throws.
    /// </summary>
    public object GetValue(int ordinal)
    {
        switch (ordinal)
        {
            case (0):
                return this.Item1;
            case (1):
                return this.Item2;
            case (2):
                return this.Item3;
            default:
                throw new System.IndexOutOfRangeException("ordinal");
        }
    }
    #endregion
}
#endregion

/// <summary>
/// A record for using as Oracle's key_record_X and key_X_record_X arrays.
/// </summary>
public record KeyRecord<T1,T2,T3,T4> : 
    IKeyRecord<T1,T2,T3,T4>,
    INullable,
    IOracleCustomType
{
    #region Oracle Attributes

    /// <summary>
    /// The mapping names come from nameof, so renaming a property also renames the Oracle attribute
    /// and PostgreSQL field that it binds to.
    /// </summary>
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
    
    /// <summary>
    /// Copies all four columns from any IKeyRecord&lt;T1,T2,T3,T4&gt; into a new record, and IsNull
    /// stays false.
    /// </summary>
    public KeyRecord(IKeyRecord<T1,T2,T3,T4> keyRecord) : this(keyRecord.Item1,keyRecord.Item2,keyRecord.Item3,keyRecord.Item4) {}
    
    public KeyRecord(T1 item1,T2 item2,T3 item3,T4 item4)
    {
        Item1 = item1;
        Item2 = item2;
        Item3 = item3;
        Item4 = item4;
    }
    
    /// <summary>
    /// An expression-bodied property, so like the others it returns a fresh instance on each
    /// access.
    /// </summary>
    public static KeyRecord<T1,T2,T3,T4> Null => new KeyRecord<T1,T2,T3,T4>{ IsNull = true };
    
    #endregion
    
    #region INullable Implementation
    
    /// <summary>
    /// An auto-property with a private init does the same job as the backing-field version in the
    /// smaller records.
    /// </summary>
    [NotMapped]
    public bool IsNull { get; private init; }
    
    #endregion
    
    #region IOracleCustomType Implementation
    
    /// <summary>
    /// Items are written in order Item1 to Item4, and each is skipped only when its own value is
    /// null.
    /// </summary>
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

    /// <summary>
    /// Each attribute is looked up by its property name and cast to that column's generic type.
    /// </summary>
    public void ToCustomObject(OracleConnection con,object udt)
    {
        Item1 = (T1)OracleUdt.GetValue(con,udt,nameof(Item1));
        Item2 = (T2)OracleUdt.GetValue(con,udt,nameof(Item2));
        Item3 = (T3)OracleUdt.GetValue(con,udt,nameof(Item3));
        Item4 = (T4)OracleUdt.GetValue(con,udt,nameof(Item4));
    }
    
    #endregion
    
    #region Ordinal Access
    
    /// <summary>
    /// Length is the enum member that follows the last item, so its value equals the column count.
    /// With Item1 = 0 through Item4 = 3, Length is 4.
    /// </summary>
    [NotMapped]
    public int Length => (int)KeyRecordEnum.Length;
    
    public object GetValue(int ordinal)
    {
        // Any int can be cast to the enum without a check. Ordinal 4 becomes KeyRecordEnum.Length,
        // which has no arm, and ordinal -1 is no member at all, so both fall to the discard and
        // throw.
        return (KeyRecordEnum)ordinal switch
        {
            KeyRecordEnum.Item1 => Item1, 
            KeyRecordEnum.Item2 => Item2, 
            KeyRecordEnum.Item3 => Item3, 
            KeyRecordEnum.Item4 => Item4, 
            _ => throw new IndexOutOfRangeException(nameof(ordinal))
        };
    }

    /// <summary>
    /// The members must stay in column order with Length last, because both GetValue and the Length
    /// property rely on their implicit values 0, 1, 2, 3 and 4.
    /// </summary>
    enum KeyRecordEnum
    {
        Item1,
        Item2,
        Item3,
        Item4,
        /// <summary>
        /// Adding a column means inserting its member before this one, which raises Length by one.
        /// </summary>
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

    /// <summary>
    /// The same nameof mapping keeps Oracle and PostgreSQL names in step with the property names
    /// for all five columns.
    /// </summary>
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
    
    /// <summary>
    /// Copying through the interface keeps any caller-supplied row shape, but IsNull is not carried
    /// over and stays false.
    /// </summary>
    public KeyRecord(IKeyRecord<T1,T2,T3,T4,T5> keyRecord) : this(keyRecord.Item1,keyRecord.Item2,keyRecord.Item3,keyRecord.Item4,keyRecord.Item5) {}
    
    public KeyRecord(T1 item1,T2 item2,T3 item3,T4 item4,T5 item5)
    {
        Item1 = item1;
        Item2 = item2;
        Item3 = item3;
        Item4 = item4;
        Item5 = item5;
    }
    
    /// <summary>
    /// Returns a new five-column instance with all items at default and IsNull set.
    /// </summary>
    public static KeyRecord<T1,T2,T3,T4,T5> Null => new KeyRecord<T1,T2,T3,T4,T5> {IsNull = true};
    
    #endregion
    
    #region INullable Implementation
    
    [NotMapped]
    public bool IsNull { get; private init; }
    
    #endregion
    
    #region IOracleCustomType Implementation
    
    /// <summary>
    /// A null Item1 is skipped, but the checks for the later items still run.
    /// </summary>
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

    /// <summary>
    /// Reading stops at the first cast that fails, so later columns keep their earlier values.
    /// </summary>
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
    
    /// <summary>
    /// With Item1 = 0 through Item5 = 4, the Length member evaluates to 5.
    /// </summary>
    [NotMapped]
    public int Length => (int)KeyRecordEnum.Length;
    
    public object GetValue(int ordinal)
    {
        // Ordinal 5 maps to KeyRecordEnum.Length, has no matching arm and throws, just as any
        // value outside 0 to 4 does.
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

    /// <summary>
    /// Item1 through Item5 must stay in column order from 0 upward, because ordinals map to them by
    /// their implicit values.
    /// </summary>
    enum KeyRecordEnum
    {
        Item1,
        Item2,
        Item3,
        Item4,
        Item5,
        /// <summary>
        /// Keeping Length last is what makes its value equal the column count.
        /// </summary>
        Length
    }
    
    #endregion
}
