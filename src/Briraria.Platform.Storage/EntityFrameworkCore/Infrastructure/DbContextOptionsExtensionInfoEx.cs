/*
 * Describes an options extension to EF Core: its log text and the rules EF Core uses to decide
 * whether two contexts' options can reuse one internal service provider. The hash code and the
 * equality check are both built from the extension's concrete type and the shared Flags tuple, so
 * the two stay consistent.
 */
using Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.Infrastructure;
using Briraria.Platform.Storage.EntityFrameworkCore.Oracle.Infrastructure;
using Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System;
using System.Collections.Generic;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure
{
    public class DbContextOptionsExtensionInfoEx : DbContextOptionsExtensionInfo
    {
        private readonly DbContextOptionsExtension _extension;
        public DbContextOptionsExtensionInfoEx(IDbContextOptionsExtension extension) : base(extension)
        {
            // Throws InvalidCastException if the extension does not derive from
            // DbContextOptionsExtension.
            _extension = (DbContextOptionsExtension)extension;
        }

        public override bool IsDatabaseProvider => false;

        /// <summary>
        /// WindowFunctionsSupportEnabled and TvpType are not part of this text, although they do
        /// affect provider sharing.
        /// </summary>
        public override string LogFragment => $"StringComparerSupport={_extension.StringComparerSupport} TvpOperationsSupport={_extension.TvpOperationsSupport} MigrationsSupport={_extension.MigrationsSupport} ";

        public override int GetServiceProviderHashCode()
        {
            return HashCode.Combine(_extension is OracleDbContextOptionsExtension, _extension is NpgsqlDbContextOptionsExtension, _extension is SqlServerDbContextOptionsExtension, Flags(_extension));
        }

        /// <summary>
        /// Sharing requires the exact same runtime type, which is stricter than the three provider
        /// checks used in the hash.
        /// </summary>
        public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other) =>
            other is DbContextOptionsExtensionInfoEx info && info._extension.GetType() == _extension.GetType() && Flags(info._extension) == Flags(_extension);

        /// <summary>
        /// The fifth element is the TvpType of a SQL Server or Oracle extension and null for any
        /// other. Tuple equality compares it with Equals, so differing TVP types force separate
        /// service providers.
        /// </summary>
        private static (bool, bool, bool, bool, object?) Flags(DbContextOptionsExtension e) =>
            (e.StringComparerSupport, e.TvpOperationsSupport, e.MigrationsSupport, e.WindowFunctionsSupportEnabled,
             (e as SqlServerDbContextOptionsExtension)?.TvpType ?? (object?)(e as OracleDbContextOptionsExtension)?.TvpType);

        public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
        {
        }
    }
}
