/*
 * Base EF Core options extension that carries four feature flags and registers this library's
 * services into EF Core's internal service collection. Subclasses supply Validate and Info.
 * ApplyServices reads MigrationsSupport, so the flags must be set before EF Core builds its
 * service provider from these options.
 */
using Briraria.Platform.Storage.EntityFrameworkCore.Migrations;
using Briraria.Platform.Storage.EntityFrameworkCore.Scaffolding;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure;

public abstract class DbContextOptionsExtension : IDbContextOptionsExtension
{
    public abstract void Validate(IDbContextOptions options);

    public abstract DbContextOptionsExtensionInfo Info { get; }

    /// <summary>
    /// These feature flags are read by ApplyServices and by DbContextOptionsExtensionInfoEx, where
    /// they decide whether two option sets may share one internal service provider.
    /// </summary>
    public bool StringComparerSupport { get; set; }

    public bool TvpOperationsSupport { get; set; }

    public bool MigrationsSupport { get; set; }

    public bool WindowFunctionsSupportEnabled { get; set; }

    /// <summary>
    /// 将当前扩展所依赖的服务注入到指定的服务集合中。
    /// 注意：
    ///  1) 只能注册此扩展自己需要的服务，避免对框架核心服务进行覆盖。
    ///  2) 一般做法是先检查是否已经注册，再注册自定义实现。
    /// </summary>
    /// <param name="services">DI 服务集合</param>
    public virtual void ApplyServices(IServiceCollection services)
    {
        // Migration services are added only when this flag is set. The model differ uses AddScoped
        // rather than TryAddScoped, so it is appended even when another IMigrationsModelDiffer is
        // already registered.
        if (MigrationsSupport)
        {
            // 注册迁移执行器
            services.TryAddScoped<MigrationsExecutor>();
            // The interface resolves the concrete registration, so both types yield the same
            // scoped instance. TryAdd leaves any earlier registration in place.
            services.TryAddScoped<IMigrationsExecutor>(provider => provider.GetRequiredService<MigrationsExecutor>());

            // 注册迁移检查器
            services.TryAddScoped<MigrationsChecker>();
            services.TryAddScoped<IMigrationsChecker>(provider => provider.GetRequiredService<MigrationsChecker>());

            // 替换默认的 IMigrationsModelDiffer 实现
            services.AddScoped<IMigrationsModelDiffer, MigrationsModelDifferEx>();
        }

        // 注册数据库模型提供者
        services.TryAddSingleton<DatabaseModelProvider>();
        // Registered whatever the flags are, as one singleton reached through both the concrete
        // type and the interface.
        services.TryAddSingleton<IDatabaseModelProvider>(provider => provider.GetRequiredService<DatabaseModelProvider>());
    }
}
