/*
 * Builds the fixtures for the integration tests. It provides a knowledge base that holds two
 * warning codes in library 14. It provides repositories, each tied to a freshly named store and
 * paired with a reader on that same store. It also provides a patient and a check log with fixed
 * ids. NewRepository builds a new knowledge base for each repository it creates.
 */
using System;
using System.Collections.Generic;
using ECPLib.Checkup.Models;
using ECPLib.Common.Drugs.Models;
using ECPLib.Common.General.Models;
using ECPLib.Common.Patient.Models;
using RENRILIO.CoreLib.Services;
using RENRILIO.CoreLib.Services.Interfaces;
using RENRILIO.ECPIntegration;
using UMKBCoreAPI.Interfaces;
using UMKBCoreAPI.Models.DataBase;

namespace RENRILIO.ECPIntegration.Tests
{
    /// <summary>
    /// Repositories on the stand-ins, each with a store of its own, and the data the tests save.
    /// </summary>
    internal static class TestData
    {
        /// <summary>
        /// Warning codes the knowledge base knows, in library 14.
        /// </summary>
        public static UmkbApi Umkb() => new(new[]
        {
            new BelEntry { Lib = 14, Id = 5, Code = "dose" },
            new BelEntry { Lib = 14, Id = 6, Code = "interdrug" }
        });

        /// <summary>
        /// Returns a repository together with an IEMCReader on the same store, so a test can write
        /// through the repository and then inspect what the store holds.
        /// </summary>
        public static (IECPRepository repository, IEMCReader store) NewRepository()
        {
            // A Guid in the name makes each call's store distinct, so data saved by one test is
            // not seen by another.
            var tarantool = "tarantool-" + Guid.NewGuid();
            var repository = IECPRepository.CreateInstance(tarantool, "mongodb://localhost:27017", Umkb());
            // Built from the same store name and connection string as the repository above; only
            // the first item of the returned tuple is kept.
            return (repository, RENRILIOFactory.Create(tarantool, "mongodb://localhost:27017", false).Item1);
        }

        /// <summary>
        /// A patient with every field the conversion reads.
        /// </summary>
        public static Patient Patient(string miscode = "pat-1") => new()
        {
            miscode = miscode, name = "Ivan", firstname = "Ivan", lastname = "Petrov", fio = "Petrov Ivan",
            sex = "м", birthdate = 631152000000, weight = 80, growth = 180, phone = "+7 900",
            snils = "123-456-789 00", email = miscode + "@example.org",
            disease = new() { new Concept { id = "1110025" } },
            co_disease = new() { new Concept { id = "2220025" } },
            allergy = new() { new Concept { id = "3330025" } }
        };

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, the unit of the check log's date; each call
        /// reads the clock again, so dates of separately built check logs may differ.
        /// </summary>
        public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Two drugs, and an infusion (group 1) with one component.
        /// </summary>
        public static CheckLog CheckLog(string patientId = "11190119") => new()
        {
            patientid = patientId,
            doctor_id = "20120",
            clinic_id = "30121",
            date = Now(),
            drugs =
            {
                new Drug { id = "120000026", key = "d1", mnnid = "3450026", duration_id = "40026", freq_id = "50026",
                    dosage = new DrugDosage { form = "60069", method = "70026", dosage = new() { new DosageValue { value_1 = 2, id_1 = "8" } } } },
                new Drug { id = "230000026", key = "d2" },
                new Drug { id = "340000026", key = "c1", group = 1 }
            },
            liquids = { new Drug { id = "10890069", key = "l1", group = 1 } },
            warnings = new()
            {
                new Warning { type = "dose_high", value = 0.5, subjects = new() { new WarningSubject { drugkey = "d1" } } },
                new Warning { type = "unknown_code", value = 0.5, subjects = new() { new WarningSubject { drugkey = "d2" } } }
            }
        };
    }
}
