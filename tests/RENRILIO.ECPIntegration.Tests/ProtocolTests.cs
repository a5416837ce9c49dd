using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace RENRILIO.ECPIntegration.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public async Task AddProtocol_then_GetProtocol_returns_the_saved_drugs()
        {
            var (repository, _) = TestData.NewRepository();
            var checkLog = TestData.CheckLog();

            await repository.AddProtocol(checkLog);
            var saved = await repository.GetProtocol(checkLog.id);

            Assert.Equal(new[] { "120000026", "230000026", "340000026" }, saved.drugs.Select(d => d.id).OrderBy(i => i));
            Assert.Equal("10890069", Assert.Single(saved.liquids).id);
            Assert.Equal("11190119", saved.patientid);
        }
    }
}
