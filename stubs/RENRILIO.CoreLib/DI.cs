// Stand-in for RENRILIO.CoreLib's service registration, which no registry serves: the in-memory
// store, the measurer provider, the entities registry and the MongoDB "Records" collection.
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Entities;
using RENRILIO.CoreLib.Services;
using RENRILIO.CoreLib.Services.Interfaces;
using SM.Measurer;

namespace RENRILIO.CoreLib.DI
{
    public static class IServiceCollectionExtensions
    {
        /// <summary>
        /// IUmkbApiInterface, which the entities registry needs, comes from the host's container.
        /// </summary>
        public static IServiceCollection AddRENRILIO(this IServiceCollection services)
        {
            var store = new MemoryEMCStore();
            services.AddSingleton<IEMCReader>(store);
            services.AddSingleton<IEMCWriter>(store);
            services.AddSingleton<IMeasurerProvider>(new MeasurerProvider(false));
            services.AddSingleton<IEntitiesRepository, EntitiesRepository>();
            services.AddSingleton(_ => new MongoClient("mongodb://localhost:27017")
                .GetDatabase("RENRILIO")
                .GetCollection<RENRILIORecord>("Records"));
            return services;
        }
    }
}
