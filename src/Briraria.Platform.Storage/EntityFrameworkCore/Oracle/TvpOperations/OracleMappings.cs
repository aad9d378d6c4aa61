/*
 * Maps the CLR types of key record members to the Oracle column types written into the COLUMNS
 * clause of the generated JSON_TABLE and XMLTABLE queries.
 */
using System;
using System.Collections.Generic;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.TvpOperations;

internal static class OracleMappings
{
    /// <summary>
    /// Keys match exact types, so nullable forms are absent. Guid and DateTime map to text columns
    /// because both travel as strings and are converted in the outer SELECT, while bool maps to
    /// NUMBER(1) to hold the 1 or 0 the XML factory writes.
    /// </summary>
    public static readonly Dictionary<Type, string> BuiltInTypes = new()
        {
            { typeof(bool),     "NUMBER(1)"},
            { typeof(byte),     "NUMBER(4)" },
            { typeof(char),     "CHAR" },
            { typeof(decimal),  "NUMBER(22,7)" },
            { typeof(double),   "BINARY_DOUBLE" },
            { typeof(float),    "BINARY_FLOAT" },
            { typeof(int),      "NUMBER(10)" },
            { typeof(long),     "NUMBER(19)" },
            { typeof(sbyte),    "NUMBER(3)" },
            { typeof(short),    "NUMBER(5)" },
            { typeof(string),   "VARCHAR2(512)" },
            { typeof(uint),     "NUMBER(10)" },
            { typeof(ulong),    "NUMBER(20)" },
            { typeof(ushort),   "NUMBER(5)" },
            { typeof(byte[]),   "RAW(16)" },
            { typeof(Guid),     "VARCHAR2(32)" },
            { typeof(DateTime), "VARCHAR2(100)" },
        };
}
