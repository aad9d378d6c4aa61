/*
 * Maps a metadata data type and its size, precision, scale, encoding, time zone and accuracy
 * options to a column type string.
 */
using Briraria.Platform.Metadata;

namespace Briraria.Platform.Storage.ColumnType;
public interface IColumnTypeProvider
{
    string GetColumnType(
        DataType dataType, 
        bool version,
        int length, 
        int precision, 
        int scale, 
        bool fixedLength, 
        bool unicode, 
        HbmTimezoneType timezone, 
        HbmAccuracyType accuracy);
}
