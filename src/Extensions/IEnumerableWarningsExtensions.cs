using System.Collections.Generic;
using System.Linq;
using ECPLib.Checkup.Models;

namespace RENRILIO.ECPIntegration.Extensions
{
    internal static class IEnumerableWarningsExtensions
    {
        /// <summary>
        /// Picks, among warnings valued above 0 and up to 1, the one with the lowest step, then
        /// highest value and trust; returns null for an empty sequence.
        /// </summary>
        public static Warning? GetMeanfullWarning(this IEnumerable<Warning> warnings)
        {
            if (warnings.Any())
            {
                var res = warnings.OrderBy(w => w.step)
                            .ThenByDescending(w => w.value)
                            .ThenByDescending(w => w.trust)
                            .FirstOrDefault(w => w.value > 0 && w.value <= 1);
                // Only reached when the ordered pick was null.
                res ??= warnings.FirstOrDefault(w => w.value < 0 || w.value >= 1);
                return res;
            }
            return null;
        }
    }
}
