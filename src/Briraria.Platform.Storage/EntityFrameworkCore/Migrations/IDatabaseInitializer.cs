/*
 * Seeds data into a given DbContext.
 */
using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public interface IDatabaseInitializer
{
	void Seed(DbContext context);
}
