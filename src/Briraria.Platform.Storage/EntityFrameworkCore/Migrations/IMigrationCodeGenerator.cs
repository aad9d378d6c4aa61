/*
 * Generates migration code for a given DbContext asynchronously. The cancellation token here has
 * no default, so callers must always pass one.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis;
using Briraria.Platform.CodeGeneration;
using Microsoft.Extensions.Primitives;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.Extensions.FileProviders;
using Briraria.Platform.Common;
using System.Runtime.Loader;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Internal;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public interface IMigrationCodeGenerator
{
    Task GenerateMigrationCodeAsync(DbContext context, CancellationToken cancellationToken);
}
