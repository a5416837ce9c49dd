/*
 * Holds two static system ids, SystemECPLPU and SystemECPDoctor, which have the same value.
 */
using IdConv = RENRILIO.CoreLib.Utils.IdConverter;

namespace RENRILIO.ECPIntegration.Constants
{
    internal static class ECPSystemConstants
    {
        public static ulong SystemECPLPU = 140099u;
        public static ulong SystemECPDoctor = 140099u;
    }
}
