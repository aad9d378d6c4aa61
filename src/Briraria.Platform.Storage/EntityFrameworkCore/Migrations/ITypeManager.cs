/*
 * ReloadTypes has an empty default body, so implementers may skip it.
 */
using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public interface ITypeManager
{
    public void ReloadTypes(DbContext context)
    {
    }
}
