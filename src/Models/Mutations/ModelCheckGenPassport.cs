/*
 * Pairs a boolean Result with an Alert that defaults to code "200" and level "success".
 */
using UMKBCoreAPI.Models.Api.Responses;

namespace RENRILIO.ECPIntegration.Models.Mutations
{
    public class ModelCheckGenPassport
    {
        public Alert Alert { get; set; } = new Alert() { Code = "200", Level = "success" };
        public bool Result { get; set; }
    }
}
