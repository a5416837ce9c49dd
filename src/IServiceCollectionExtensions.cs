using RENRILIO.CoreLib.DI;
using Microsoft.Extensions.DependencyInjection;

namespace RENRILIO.ECPIntegration
{
    /// <summary>
    /// Registers the ECP services with the dependency container.
    /// </summary>
    public static class IServiceCollectionExtensions
    {
        public static IServiceCollection AddECP_RENRILIO(this IServiceCollection services)
        {
            services.AddRENRILIO();

            // A single ECPRepository instance is shared by all callers.
            services.AddSingleton<ECPRepository>();

            return services;
        }
    }
}
