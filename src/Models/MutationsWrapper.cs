/*
 * Wraps a list of Mutation objects, which starts as an empty list.
 */
using System.Collections.Generic;
using ECPLib.Common.Patient.Models;

namespace RENRILIO.ECPIntegration.Models
{
    public class MutationsWrapper
    {
        public List<Mutation> Mutations { get; set; } = new();
    }
}
