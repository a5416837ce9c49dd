/*
 * Holds an optional id, Mutation objects keyed by string, and an optional update time; the
 * dictionary starts empty.
 */
using System;
using System.Collections.Generic;
using ECPLib.Common.Patient.Models;

namespace RENRILIO.ECPIntegration.Models.Mutations
{
    public class ModelMutations
    {
        public string? Id { get; set; }
        public Dictionary<string, Mutation> Mutations { get; set; } = new();

        public DateTime? UpdateDate { get; set; }


    }




}
