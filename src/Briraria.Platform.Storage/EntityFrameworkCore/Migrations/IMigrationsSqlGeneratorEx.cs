/*
 * Extends the EF Core migrations SQL generator with an overload that takes a flag allowing
 * destructive changes, the operations, an optional model and generation options.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public interface IMigrationsSqlGeneratorEx : IMigrationsSqlGenerator
{
	IReadOnlyList<MigrationCommand> Generate(
		bool allowDestructiveChanges,
		IReadOnlyList<MigrationOperation> operations,
		IModel model = null,
		MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default);
}
