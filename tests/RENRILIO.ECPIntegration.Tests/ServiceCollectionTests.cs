/*
 * Checks that AddECP_RENRILIO, given only a knowledge base in the container, registers one
 * ECPRepository that can be reached by its class and by IECPRepository, and that it saves and
 * reads back a patient.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using UMKBCoreAPI.Interfaces;
using Xunit;

namespace RENRILIO.ECPIntegration.Tests
{
    public class ServiceCollectionTests
    {
        [Fact]
        public async Task AddECP_RENRILIO_gives_one_working_ECPRepository_under_its_interface_too()
        {
            var services = new ServiceCollection();
            services.AddSingleton<IUmkbApiInterface>(TestData.Umkb());
            services.AddECP_RENRILIO();
            using var provider = services.BuildServiceProvider();
            var repository = provider.GetRequiredService<IECPRepository>();
            // Same instance, so the interface registration hands out the concrete repository
            // rather than a second one.
            Assert.Same(provider.GetRequiredService<ECPRepository>(), repository);

            var saved = await repository.UpsertPatient(TestData.Patient(), 7, 20120, "Dr House");

            Assert.Equal("Petrov", (await repository.GetPatient(ulong.Parse(saved.id))).lastname);
        }
    }
}
