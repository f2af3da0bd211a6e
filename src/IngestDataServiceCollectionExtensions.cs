/*
 * Registers the indicator service for dependency injection. It reads the store settings from the
 * configuration section named after IndicatorDbSettings. One shared settings instance is used for
 * all scopes, and each scope gets its own service.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.IndicatorService.Business.Configs;
using GALREVAN.IndicatorService.Business.Models;

namespace GALREVAN.IndicatorService.Business
{
    public static class IngestDataServiceCollectionExtensions
    {
        public static IServiceCollection RegisterIndicatorServices(this IServiceCollection services, IConfiguration configuration)
        {
            // A missing section makes Get return null, and AddSingleton then throws
            // ArgumentNullException.
            var settings = configuration.GetSection(nameof(IndicatorDbSettings)).Get<IndicatorDbSettings>();

            services.AddSingleton(settings);

            services.AddScoped<IIndicatorService, Business.IndicatorService>();

            return services;
        }

    }
}
