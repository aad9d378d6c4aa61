using Briraria.Platform.Metadata;

namespace Briraria.Platform.Storage.Services.ApiAccessConfigurator;

/// <summary>
/// Сервис, предназначенный для кастомизации конфигурации свойств генератора моделей.
/// </summary>
public interface IMetadataOverrideService
{
    /// <summary>
    /// Переопределить область доступа сущности к API
    /// </summary>
    /// <param name="entityInterfaceFullName">Полное имя интерфейса сущности</param>
    /// <param name="currentClassApiAccess">Текущая область доступа сущности к API</param>
    HbmClassApiAccess? GetEntityApiAccess(string entityInterfaceFullName, HbmClassApiAccess currentClassApiAccess) => null;

    /// <summary>
    /// Переопределить область доступа свойства сущности к API
    /// </summary>
    /// <param name="entityInterfaceFullName">Полное имя интерфейса сущности</param>
    /// <param name="propertyName">Имя свойства сущности</param>
    /// <param name="currentPropertyApiAccess">Текущая область доступа свойства к API</param>
    HbmPropertyApiAccess? GetPropertyApiAccess(string entityInterfaceFullName, string propertyName, HbmPropertyApiAccess currentPropertyApiAccess) => null;
}
