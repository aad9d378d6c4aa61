/*
 * Exposes a read-only EntityName string.
 */
namespace Briraria.Platform.Storage;

public interface IEntityMetaInfo
{
    string EntityName { get; }
};
