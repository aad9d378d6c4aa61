/*
 * Key records for table-valued parameters. The base interface exposes a field count and field
 * values by ordinal, and is also an Oracle nullable custom type. The generic forms add one to five
 * typed, settable items, so a record of two keys implements IKeyRecord<T1, T2> with Item1 and
 * Item2.
 */
using Oracle.ManagedDataAccess.Types;

namespace Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;

public interface IKeyRecord : INullable, IOracleCustomType
{
    int Length { get; }
    object GetValue(int ordinal);
}

public interface IKeyRecord<T1> : IKeyRecord
{
    T1 Item1 { get; set; }
}

public interface IKeyRecord<T1, T2> : IKeyRecord
{
    T1 Item1 { get; set; }
    T2 Item2 { get; set; }
}

public interface IKeyRecord<T1, T2, T3> : IKeyRecord
{
    T1 Item1 { get; set; }
    T2 Item2 { get; set; }
    T3 Item3 { get; set; }
}

public interface IKeyRecord<T1, T2, T3, T4> : IKeyRecord
{
    T1 Item1 { get; set; }
    T2 Item2 { get; set; }
    T3 Item3 { get; set; }
    T4 Item4 { get; set; }
}

public interface IKeyRecord<T1, T2, T3, T4, T5> : IKeyRecord
{
    T1 Item1 { get; set; }
    T2 Item2 { get; set; }
    T3 Item3 { get; set; }
    T4 Item4 { get; set; }
    T5 Item5 { get; set; }
}
