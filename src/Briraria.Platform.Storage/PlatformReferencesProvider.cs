/*
 * Implements IReferencesProvider by returning the file paths of a fixed list of assemblies. Each
 * assembly is located through one type it defines, covering ADO.NET, data annotations, memory
 * caching, LINQ, claims, EF Core with its relational, SQL Server, PostgreSQL and Oracle model
 * builder extensions, platform storage types and Oracle types.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using Briraria.Platform.CodeGeneration.Abstractions;
using Briraria.Platform.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Oracle.ManagedDataAccess.Types;

namespace Briraria.Platform.Storage
{
    /// <summary>
    /// 平台 引用程序集提供者
    /// </summary>
    public class PlatformReferencesProvider : IReferencesProvider
    {
        /// <summary>
        /// 获取 引用程序集
        /// </summary>
        public IEnumerable<string> GetReferences()
        {
            // A new array is built on every call, and paths are not de-duplicated. Two listed
            // types from the same assembly therefore produce the same path twice, so consumers
            // should tolerate repeats. To add a reference, add a type from that assembly.
            return new string[]
            {
                // 平台存储框架
                typeof(DbConnection).Assembly.Location,
                typeof(RequiredAttribute).Assembly.Location,
                typeof(IMemoryCache).Assembly.Location,
                typeof(IQueryable).Assembly.Location,
                typeof(Queryable).Assembly.Location,
                typeof(ClaimsPrincipal).Assembly.Location,
                typeof(IDbContext).Assembly.Location,
                typeof(DbContext).Assembly.Location,
                typeof(DeleteBehavior).Assembly.Location,
                typeof(Briraria.Platform.Storage.Blob.ClobHandle).Assembly.Location,
                typeof(DbProviderType).Assembly.Location,
                typeof(Microsoft.EntityFrameworkCore.NpgsqlModelBuilderExtensions).Assembly.Location, 
                typeof(Microsoft.EntityFrameworkCore.OracleModelBuilderExtensions).Assembly.Location,
                typeof(Microsoft.EntityFrameworkCore.SqlServerModelBuilderExtensions).Assembly.Location,
                typeof(Microsoft.EntityFrameworkCore.RelationalPropertyBuilderExtensions).Assembly.Location,
                typeof(System.ComponentModel.TypeConverter).Assembly.Location,
                typeof(INullable).Assembly.Location,
            };
        }
    }
}
