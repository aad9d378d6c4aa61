/*
 * Lists the three encodings for Oracle table-valued parameters: key record arrays, XML and JSON.
 */
namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.TvpOperations;

public enum OracleTvpType
{
    KeyRecordArray,
    Xml,
    Json
}
