/*
 * Builds a key record of type TFtRecord from a positional object array.
 */
namespace Briraria.Platform.Storage.Filters.Extensions;

public interface IKeyRecordFactory<TFtRecord>
    where TFtRecord : class, Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.IKeyRecord
{
    TFtRecord CreateKeyRecord(object[] args);
}
