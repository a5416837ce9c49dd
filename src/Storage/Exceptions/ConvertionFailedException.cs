/*
 * Defines the ArgumentException subtype that StringBuilderExtentions.ThrowIfNeed throws with the
 * collected error text.
 */
using System;

namespace RENRILIO.ECPIntegration.Storage.Exceptions
{

    public class ConvertionFailedException : ArgumentException
    {
        public ConvertionFailedException(string messsage) : base(messsage)
        {

        }
    }


}
