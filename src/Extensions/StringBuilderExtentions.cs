/*
 * Turns collected error text into an exception: a non-empty builder throws
 * ConvertionFailedException carrying its whole content.
 */
using System.Text;
using RENRILIO.ECPIntegration.Storage.Exceptions;

namespace RENRILIO.ECPIntegration.Extensions
{
    internal static class StringBuilderExtentions
    {
        public static void ThrowIfNeed(this StringBuilder stringBuilder)
        {
            if (stringBuilder.Length > 0)
                throw new ConvertionFailedException(stringBuilder.ToString());
        }
    }
}
