/*
 * An Entity Framework Core options extension that holds platform model settings and turns them
 * into registrations in the context's internal service provider. Properties are set while options
 * are configured, and ApplyServices reads them when EF Core builds that provider. The nested info
 * class decides which option sets may share a cached provider by hashing and comparing the same
 * settings. Registration order matters: explicit customizer types and ServicesAction registrations
 * are added before the platform defaults. Because the defaults use TryAdd, they apply only when
 * nothing was registered first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure;
using Briraria.Platform.Storage.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.ObjectPool;

namespace Briraria.Platform.Storage
{
    /// <summary>
    /// 模型配置
    /// </summary>
    public class ModelOptionsExtension : IDbContextOptionsExtension, IModelOptionsExtension
    {
        /// <summary>
        /// Pooled StringBuilders start at 300 characters. Builders that grew past 4096 are dropped
        /// on return instead of being kept in the pool.
        /// </summary>
        private const int _DEFAULT_INITIAL_CAPACITY = 300;
        private const int _DEFAULT_MAXIMUM_RETAINED_CAPACITY = 4 * 1024;

        private readonly StringBuilderPooledObjectPolicy _stringBuilderPolicy = new StringBuilderPooledObjectPolicy
        {
            InitialCapacity = _DEFAULT_INITIAL_CAPACITY,
            MaximumRetainedCapacity = _DEFAULT_MAXIMUM_RETAINED_CAPACITY
        };

        /// <summary>
        /// As a set, the same initializer type added twice is registered once.
        /// </summary>
        public HashSet<Type> DatabaseInitializers { get; set; } = new HashSet<Type>();
        
        public ModelOptionsExtension()
        {
            // Info keeps a reference to this instance, so later property changes are seen by its
            // hash and comparison.
            Info = new ModelOptionsExtensionInfo(this);
        }
        
        public Action<ModelBuilder> ModelAction { set; get; }

        public Type ConstraintNameCustomizer { get; set; }
        
        public Type NameCustomizer { get; set; }
        
        public bool? UseProviderNaming { get; set; }
        
        public Func<object> ModelCacheKeyGenerator { get; set; }
        
        public IConfiguration Configuration { get; set; }
        
        public Action<IServiceCollection> ServicesAction { get; set; }
        
        public bool WindowFunctionsSupportEnabled { get; set; }
        
        public void ApplyServices(IServiceCollection services)
        {
            // Exposes this extension as a scoped service by reading it back from the current
            // context's options, which the ModelAction registration below depends on.
            services.TryAddScoped(provider => provider.GetService<IDbContextServices>()?.ContextOptions?.FindExtension<ModelOptionsExtension>()!);
            
            services.TryAddSingleton<ObjectPoolProvider, DefaultObjectPoolProvider>();
            // A singleton ObjectPool<StringBuilder> created by the pool provider with the policy
            // above.
            services.TryAddSingleton(serviceProvider => serviceProvider.GetRequiredService<ObjectPoolProvider>()
                .Create(_stringBuilderPolicy));

            // Resolved per scope through the extension, so ModelAction always comes from the
            // options of the context being built. This is why it is absent from the provider
            // comparison.
            services.TryAddScoped(typeof(Action<ModelBuilder>), provider => provider.GetService<ModelOptionsExtension>()?.ModelAction!);

            if (ConstraintNameCustomizer != null)
            {
                services.TryAddScoped(typeof(IConstraintNameCustomizer), ConstraintNameCustomizer);
            }

            if (NameCustomizer != null)
            {
                services.TryAddScoped(typeof(INameCustomizer), NameCustomizer);
            }
            
            if (DatabaseInitializers.Any())
            {
                foreach (var databaseInitializer in DatabaseInitializers)
                {
                    // AddScoped rather than TryAdd, so every initializer type is registered and
                    // all can be resolved together as a sequence.
                    services.AddScoped(typeof(IDatabaseInitializer), databaseInitializer);
                }
            }

            if (Configuration != null)
            {
                services.TryAddSingleton(Configuration);
            }
            
            // Runs before the defaults below, so any IConstraintContext, IConstraintNameCustomizer
            // or INameCustomizer it registers takes precedence.
            ServicesAction?.Invoke(services);

            services.TryAddScoped(typeof(IConstraintContext), typeof(ConstraintContext));
            services.TryAddScoped(typeof(IConstraintNameCustomizer), typeof(PlatformConstraintNameCustomizer));
            services.TryAddScoped(typeof(INameCustomizer),typeof(PlatformNameCustomizer) );
             
            //如果 启用了窗口函数，添加窗口函数支持
            if (WindowFunctionsSupportEnabled)
            {
                // Added only when enabled, and only if no IMethodCallTranslatorPlugin was
                // registered earlier.
                services.TryAddScoped<IMethodCallTranslatorPlugin,Thinktecture.EntityFrameworkCore.Query.ExpressionTranslators.RelationalMethodCallTranslatorPlugin>();
            }
           
        }
        
        /// <summary>
        /// No combination of settings is rejected here.
        /// </summary>
        public void Validate(IDbContextOptions options)
        {
        }
        
        public DbContextOptionsExtensionInfo Info { get; }
        
        private class ModelOptionsExtensionInfo : DbContextOptionsExtensionInfo
        {
            private readonly ModelOptionsExtension _extension;

            public ModelOptionsExtensionInfo(ModelOptionsExtension extension)
                : base(extension)
            {
                _extension = extension;
            }

            /// <summary>
            /// False: this extension supplies no database provider and must be used alongside one.
            /// </summary>
            public override bool IsDatabaseProvider => default;

            /// <summary>
            /// When no customizer type is set, the log shows the platform default names that
            /// ApplyServices falls back to.
            /// </summary>
            public override string LogFragment =>
                $"UseProviderNaming={_extension.UseProviderNaming} " +
                $"NameCustomizer={_extension.NameCustomizer?.Name ?? nameof(PlatformNameCustomizer)} " +
                $"ConstraintNameCustomizer={_extension.ConstraintNameCustomizer?.Name ?? nameof(PlatformConstraintNameCustomizer)} ";
            
            /// <summary>
            /// A null UseProviderNaming hashes like false. Only the count of DatabaseInitializers
            /// is hashed, so different sets of equal size collide, and ShouldUseSameServiceProvider
            /// then compares the full sets.
            /// </summary>
            public override int GetServiceProviderHashCode() => HashCode.Combine(
                _extension.UseProviderNaming.GetValueOrDefault(),
                _extension.ConstraintNameCustomizer?.GetHashCode() ?? 0,
                _extension.NameCustomizer?.GetHashCode() ?? 0,
                _extension.WindowFunctionsSupportEnabled,
                _extension.Configuration,
                _extension.DatabaseInitializers.Count,
                _extension.ServicesAction
                );
            
            /// <summary>
            /// Must agree with GetServiceProviderHashCode: any setting that changes registrations
            /// has to differ here, or two contexts would share a provider built for the wrong
            /// settings. Delegates and Configuration are compared by equality, not by what they do.
            /// </summary>
            public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other)
                => other is ModelOptionsExtensionInfo info
                   && info._extension.UseProviderNaming.GetValueOrDefault() == _extension.UseProviderNaming.GetValueOrDefault()
                   && info._extension.ConstraintNameCustomizer == _extension.ConstraintNameCustomizer
                   && info._extension.NameCustomizer == _extension.NameCustomizer
                   && info._extension.WindowFunctionsSupportEnabled == _extension.WindowFunctionsSupportEnabled
                   && info._extension.Configuration == _extension.Configuration
                   && info._extension.DatabaseInitializers.SetEquals(_extension.DatabaseInitializers)
                   && info._extension.ServicesAction == _extension.ServicesAction;
            
            /// <summary>
            /// Adds no entries, so these settings do not appear in EF Core's debug info.
            /// </summary>
            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
            {
            }
        }
    }
}
