/*
 * Writable counterpart of IDatabaseObject: a settable Name and a mutable Model.
 */
using Microsoft.EntityFrameworkCore.Metadata;

namespace Briraria.Platform.Storage.Metadata;

public interface IMutableDatabaseObject : IMutableAnnotatable, IDatabaseObject
{
    string Name { get; set; }

    new IMutableModel Model { get; }
}
