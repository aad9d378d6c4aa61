namespace Briraria.Platform.Storage.Configurations;

public class StorageConfiguration
{
    /// <summary>
    /// 是否将参数绑定到查询中，仅在内存优化表（FOR MEMORY_OPTIMIZED）中禁用此项
    /// </summary>
    public bool UseParameterBindingIntoQuery { get; set; } = true;
}
