/*
 * Supplies a NumberFormatInfo for Oracle TVP operations.
 */
using System.Globalization;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.TvpOperations;

public interface IOracleNumberFormatProvider
{
    NumberFormatInfo NumberFormat();
}
