using System;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;

namespace Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations
{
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
            Item1 = item1;
        }
        /// <summary>
        /// Represents a <see cref="KeyRecord{T1}"/> instance that is null.
        /// </summary>
        public static KeyRecord<T1> Null
        {
            get
            {
                var record = new KeyRecord<T1> { IsNull = true };
                return record;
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
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool IsNull
        {
            get { return _isNull; }
            private init { _isNull = value; }
        }

        #region IOracleCustomType Members

        public void FromCustomObject(OracleConnection con, object udt)
        {
            if (this.Item1 != null)
                OracleUdt.SetValue(con, udt, "Item1", this.Item1);
        }

        public void ToCustomObject(OracleConnection con, object udt)
        {
            this.Item1 = (T1)OracleUdt.GetValue(con, udt, "Item1");
        }

        #endregion
        #region IKeyRecord Members
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int Length
        {
            get
            {
                return 1;
            }
        }

        public object GetValue(int ordinal)
        {
            switch (ordinal)
            {
                case (0):
                    return this.Item1;
                default:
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
                var record = new KeyRecord<T1, T2> { IsNull = true };
                return record;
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

        public void FromCustomObject(OracleConnection con, object udt)
        {
            if (this.Item1 != null)
                OracleUdt.SetValue(con, udt, "Item1", this.Item1);
            if (this.Item2 != null)
                OracleUdt.SetValue(con, udt, "Item2", this.Item2);
        }

        public void ToCustomObject(OracleConnection con, object udt)
        {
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
                var record = new KeyRecord<T1, T2, T3> { IsNull = true };
                return record;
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

        public void FromCustomObject(OracleConnection con, object udt)
        {
            if (this.Item1 != null)
                OracleUdt.SetValue(con, udt, "Item1", this.Item1);
            if (this.Item2 != null)
                OracleUdt.SetValue(con, udt, "Item2", this.Item2);
            if (this.Item3 != null)
                OracleUdt.SetValue(con, udt, "Item3", this.Item3);
        }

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
}
