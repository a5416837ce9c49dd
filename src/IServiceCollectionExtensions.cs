using RENRILIO.CoreLib.DI;
using Microsoft.Extensions.DependencyInjection;
using RENRILIO.ECPIntegration.Storage;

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
            // The warnings cache the repository needs; it takes the host's IUmkbApiInterface.
            services.AddSingleton<WarningsRepo>();

            // A single ECPRepository instance is shared by all callers, also under IECPRepository.
            services.AddSingleton<ECPRepository>();
            services.AddSingleton<IECPRepository>(provider => provider.GetRequiredService<ECPRepository>());

            return services;
        }
    }
}
