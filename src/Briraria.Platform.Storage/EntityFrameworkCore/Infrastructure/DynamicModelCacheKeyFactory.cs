/*
 * Builds EF Core model cache keys that add a value generated from ModelOptionsExtension, so one
 * context type can be cached under several models.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure;

public class DynamicModelCacheKeyFactory : IModelCacheKeyFactory
{
    /// <summary>
    /// 创建用于EF模型缓存的键。
    /// 该方法会根据当前DbContext实例的类型、动态生成的缓存键以及设计时模式来构建一个唯一的缓存键。
    /// 参考文档：https://learn.microsoft.com/zh-cn/ef/core/modeling/dynamic-model
    /// </summary>
    /// <param name="context">当前EF核心的DbContext实例。</param>
    /// <param name="designTime">指示是否处于设计时模式的布尔值。</param>
    /// <returns>一个表示EF模型缓存键的对象。</returns>
    public object Create(DbContext context, bool designTime)
    {
        // Value tuple equality applies: contexts of the same type and design-time mode share a
        // cached model only when their generated values are equal. For example, generator results
        // "a" and "b" produce two separate models.
        return (context.GetType(), Generate(context), designTime);
    }

    static object? Generate(DbContext context)
    {
        var option = context.GetService<IDbContextOptions>();
        var extension = option.FindExtension<ModelOptionsExtension>();
        // Returns null when the extension or its delegate is missing, so such contexts fall back
        // to one model per type and mode.
        return extension?.ModelCacheKeyGenerator?.Invoke();
    }
}
