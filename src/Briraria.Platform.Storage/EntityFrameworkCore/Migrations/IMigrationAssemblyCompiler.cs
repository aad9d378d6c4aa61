/*
 * Compiles a migration assembly for a given DbContext asynchronously, with optional cancellation.
 */
using Briraria.Platform.Common;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Internal;
using System.Collections.Immutable;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public interface IMigrationAssemblyCompiler
{
	Task CompileMigrationAssemblyAsync(DbContext context, CancellationToken cancellationToken = default);
}
