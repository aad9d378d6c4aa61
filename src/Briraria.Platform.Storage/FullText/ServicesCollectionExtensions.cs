/*
 * Binds FullTextOption from a named configuration section, registers that instance as a singleton,
 * and returns it for further setup.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage.FullText;

public static class ServicesCollectionExtensions
{
    public static FullTextOption AddFullTextConfiguration(this IServiceCollection services,
        IConfiguration configuration, string sectionName)
    {
        // A missing or empty section makes Get return null, so the registered factory yields null.
        var ftOption = configuration.GetSection(sectionName).Get<FullTextOption>();
        services.AddSingleton(svcProvider => ftOption);
        return ftOption;
    }
}
