/*
 * Drives the protocol side of ECPRepository against the in-memory store. It saves check logs from
 * TestData.CheckLog with AddProtocol, AddProtocolNew, AddProtocols and AddCheckLog, then reads
 * them back either through GetProtocol or as raw records through the store. The raw records form a
 * tree under a header whose id is the check log's Guid. The tests also cover later changes to a
 * saved protocol (ReplaceDrugs, CancellProtocol, AddReciepts) and paging a clinic's protocol ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ECPLib.Common.Drugs.Models;
using ECPLib.Common.General.Models;
using ECPLib.Common.Patient.Models;
using ECPLib.Common.Recipes.Models;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Entities.Exceptions;
using RENRILIO.CoreLib.Utils;
using RENRILIO.ECPIntegration.Constants;
using RENRILIO.ECPIntegration.Extensions;
using RENRILIO.ECPIntegration.Models;
using Xunit;

namespace RENRILIO.ECPIntegration.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Check-log ids are Guid strings; Guid.Parse throws on anything else, so use this only
        /// with ids made by TestData.
        /// </summary>
        private static RENRILIOId Id(string protocolId) => new(Guid.Parse(protocolId));

        [Fact]
        public async Task AddProtocol_then_GetProtocol_returns_the_saved_drugs()
        {
            var (repository, _) = TestData.NewRepository();
            var checkLog = TestData.CheckLog();

            await repository.AddProtocol(checkLog);
            var saved = await repository.GetProtocol(checkLog.id);

            // TestData's default log has three drugs, one liquid, and patient 11190119.
            Assert.Equal(new[] { "120000026", "230000026", "340000026" }, saved.drugs.Select(d => d.id).OrderBy(i => i));
            Assert.Equal("10890069", Assert.Single(saved.liquids).id);
            Assert.Equal("11190119", saved.patientid);

            var withoutLists = TestData.CheckLog();
            withoutLists.liquids = null;
            await repository.AddProtocol(withoutLists);
            // With liquids null, the save still keeps the three drugs.
            Assert.Equal(3, (await repository.GetProtocol(withoutLists.id)).drugs.Count);
            withoutLists.drugs = null;
            // Saving the same log again with drugs null overwrites the protocol, and the read
            // gives an empty list rather than null.
            await repository.AddProtocol(withoutLists);
            Assert.Empty((await repository.GetProtocol(withoutLists.id)).drugs);
        }

        [Fact]
        public async Task AddProtocol_stores_the_whole_tree_with_a_record_per_known_warning_group()
        {
            var (repository, store) = TestData.NewRepository();
            var checkLog = TestData.CheckLog();

            await repository.AddProtocol(checkLog);
            var tree = await store.GetRecordsByHeaderId(Id(checkLog.id));

            var header = Assert.Single(tree, r => r.IsHeader);
            // The header's own BSON holds neither list; drugs and liquids are stored as separate
            // records under it.
            Assert.False(header.BsonValue.Contains("drugs") || header.BsonValue.Contains("liquids"));
            // Level 3010 records are the drugs and liquids, keyed by the drug key in TextValue. c1
            // hangs under the l1 record.
            var drugs = tree.Where(r => r.Level == 3010).ToDictionary(r => r.TextValue);
            Assert.Equal(new[] { "c1", "d1", "d2", "l1" }, drugs.Keys.OrderBy(k => k));
            Assert.Equal(drugs["l1"].Id, drugs["c1"].ParentId);
            // Collects the EndIds of records that start at d1 or are facts, compared as strings in
            // sorted order.
            var facts = tree.Where(r => r.StartId == drugs["d1"].Id || r.Type == RENRILIODataType.Fact).Select(r => r.EndId.Value.Value);
            Assert.Equal(new ulong[] { 3450026, 40026, 50026, ConverterConstants.PharmFormId, 70026, ConverterConstants.DosageId }.Select(i => i.ToString()).OrderBy(i => i), facts.OrderBy(i => i));
            // Exactly one record of Level 253 is expected; its EndId comes from
            // IdConverter.GetUlongId(14, 5).
            var warning = Assert.Single(tree, r => r.Level == 253);
            Assert.Equal((RENRILIOId)IdConverter.GetUlongId(14, 5), warning.EndId);
        }

        [Fact]
        public async Task AddProtocolNew_hangs_the_protocol_under_the_active_main_diagnosis()
        {
            var (repository, store) = TestData.NewRepository();
            // A patient with one disease gets a single main-diagnosis record, taken here as the
            // expected root.
            var patient = await repository.UpsertPatient(new Patient { name = "Ivan", disease = new() { new Concept { id = "9990025" } } }, 1, 20120, "Doctor");
            var mainDiagnosis = (await store.GetPatientsRecordsByEntity(ulong.Parse(patient.id), ConverterConstants.MainDiagnosisId)).Single();
            var checkLog = TestData.CheckLog(patient.id);

            await repository.AddProtocolNew(checkLog);

            var tree = await store.GetRecordsByHeaderId(Id(checkLog.id));
            // AddProtocolNew starts the header at the main-diagnosis record and sets it as the
            // RootId of every record in the tree.
            Assert.Equal(mainDiagnosis.Id, tree.Single(r => r.IsHeader).StartId);
            Assert.All(tree, r => Assert.Equal(mainDiagnosis.Id, r.RootId));
            // A patient id that is not a number is refused with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => repository.AddProtocolNew(TestData.CheckLog("P-1")));
        }

        [Fact]
        public async Task AddProtocols_saves_each_check_log_with_its_own_status()
        {
            var (repository, store) = TestData.NewRepository();
            var active = TestData.CheckLog();
            var repealed = TestData.CheckLog();
            // Every drug and liquid of the second log is repealed.
            repealed.drugs.ForEach(d => d.repeal = true);
            repealed.liquids.ForEach(d => d.repeal = true);

            await repository.AddProtocols(new List<(CheckLog, Guid?)> { (active, null), (repealed, null) });

            // Both logs keep all three drugs, and only the repealed log's header is Cancelled.
            Assert.Equal(3, (await repository.GetProtocol(active.id)).drugs.Count);
            Assert.Equal(3, (await repository.GetProtocol(repealed.id)).drugs.Count);
            Assert.Equal(RENRILIODataStatus.Cancelled, (await store.GetRecordById(Id(repealed.id))).Status);
        }

        [Fact]
        public async Task AddCheckLog_takes_the_ids_of_the_users_MIS_codes_and_saves_phantom_drugs()
        {
            var (repository, _) = TestData.NewRepository();
            // UpsertMIS registers the patient, doctor, clinic and department codes for user 7.
            var mis = await repository.UpsertMIS(new MISData
            {
                UserId = 7, DoctorCode = "doc", ClinicCode = "clinic", DepartmentCode = "dep",
                Patient = new Patient { miscode = "pat", name = "Ivan" }
            });
            // The log carries only codes: no patient id, doctor id or clinic id.
            var checkLog = TestData.CheckLog(null);
            checkLog.doctor_id = checkLog.clinic_id = null;
            checkLog.patient = new Patient { miscode = "pat" };
            checkLog.doctor_code = "doc";
            checkLog.clinic_code = "clinic";
            checkLog.dep_code = "dep";

            // AddCheckLog resolves the codes to ids through user 7's registrations.
            await repository.AddCheckLog(checkLog, 7);

            var saved = await repository.GetProtocol(checkLog.id);
            Assert.Equal(new[] { mis.Patient.id, mis.DoctorId.ToString(), mis.ClinicId.ToString(), mis.DepartmentId.ToString() },
                new[] { saved.patientid, saved.doctor_id, saved.clinic_id, saved.dep_id });
            // Every drug and liquid saved this way is phantom.
            Assert.All(saved.drugs.Concat(saved.liquids), d => Assert.True(d.phantom));
        }

        [Fact]
        public async Task GetProtocol_with_actualOnly_leaves_out_repealed_drugs_and_gives_null_for_a_bad_id()
        {
            var (repository, _) = TestData.NewRepository();
            var checkLog = TestData.CheckLog();
            // drugs[1] is d2, the drug that actualOnly leaves out.
            checkLog.drugs[1].repeal = true;
            await repository.AddProtocol(checkLog);

            Assert.Equal(3, (await repository.GetProtocol(checkLog.id)).drugs.Count);
            Assert.Equal(new[] { "c1", "d1" }, (await repository.GetProtocol(checkLog.id, true)).drugs.Select(d => d.key).OrderBy(k => k));
            // An id that does not parse gives null rather than an exception.
            Assert.Null(await repository.GetProtocol("not-an-id"));
        }

        [Fact]
        public async Task ReplaceDrugs_repeals_the_old_drugs_and_cancels_a_protocol_left_without_any()
        {
            var (repository, store) = TestData.NewRepository();
            var checkLog = TestData.CheckLog();
            await repository.AddProtocol(checkLog);

            // d2 is repealed and d3 is added with its own id.
            await repository.ReplaceDrugs(5, checkLog.id, new[] { "d2" }, new[] { new Drug { id = "560000026", key = "d3" } }, null);

            var all = await repository.GetProtocol(checkLog.id);
            // The repealed d2 is still returned, with repeal set; only actualOnly hides it.
            Assert.True(all.drugs.Single(d => d.key == "d2").repeal);
            Assert.Equal(new[] { "c1", "d1", "d3" }, (await repository.GetProtocol(checkLog.id, true)).drugs.Select(d => d.key).OrderBy(k => k));

            var fresh = TestData.CheckLog();
            await repository.AddProtocol(fresh);
            // Repealing d1, d2 and l1 leaves no active drug, so the header becomes Canceled; c1 is
            // not named in the call.
            await repository.ReplaceDrugs(5, fresh.id, new[] { "d1", "d2", "l1" }, null, null);
            Assert.Equal(RENRILIODataStatus.Canceled, (await store.GetRecordById(Id(fresh.id))).Status);
        }

        [Fact]
        public async Task CancellProtocol_takes_the_protocol_out_of_the_patients_actual_protocols()
        {
            var (repository, _) = TestData.NewRepository();
            var kept = TestData.CheckLog();
            var cancelled = TestData.CheckLog();
            await repository.AddProtocol(kept);
            await repository.AddProtocol(cancelled);

            await repository.CancellProtocol(cancelled.id, 5);
            // A bad id is ignored without an exception.
            await repository.CancellProtocol("bad id", 5);

            // Only the protocol left uncancelled remains among patient 11190119's actual
            // protocols.
            Assert.Equal(new[] { kept.id }, (await repository.GetPatient(11190119)).actualProtocols);
        }

        [Fact]
        public async Task AddReciepts_shows_the_recipe_ids_on_the_drug_and_refuses_bad_arguments()
        {
            var (repository, _) = TestData.NewRepository();
            var checkLog = TestData.CheckLog();
            await repository.AddProtocol(checkLog);
            // Every recipe is for patient 11190119 in clinic 30121; only the id and the doctor
            // vary.
            ModelRecipeBase Recipe(string id, string doctor) => new() { id = id, IdPatient = "11190119", IdDoc = doctor, IdClinic = "30121" };

            await repository.AddReciepts(checkLog.id, "d2", new[] { Recipe("r1", "20120"), Recipe("r2", "20120") });

            // Both recipe ids appear on d2, in the order given.
            Assert.Equal(new[] { "r1", "r2" }, (await repository.GetProtocol(checkLog.id)).drugs.Single(d => d.key == "d2").recipes);
            // An unknown drug key throws NotFoundException, a bad protocol id throws
            // ArgumentException, and a doctor id that is not a number throws BadRecieptException.
            await Assert.ThrowsAsync<NotFoundException>(() => repository.AddReciepts(checkLog.id, "nope", new[] { Recipe("r3", "20120") }));
            await Assert.ThrowsAsync<ArgumentException>(() => repository.AddReciepts("bad", "d2", new[] { Recipe("r3", "20120") }));
            await Assert.ThrowsAsync<BadRecieptException>(() => repository.AddReciepts(checkLog.id, "d2", new[] { Recipe("r3", "Dr") }));
        }

        [Fact]
        public async Task GetClinicPrescriptionsIds_pages_the_clinics_protocols()
        {
            var (repository, _) = TestData.NewRepository();
            var logs = new[] { TestData.CheckLog(), TestData.CheckLog(), TestData.CheckLog(), TestData.CheckLog() };
            // Three logs keep clinic 30121 and the fourth moves to 40121.
            logs[3].clinic_id = "40121";
            foreach (var log in logs)
                await repository.AddProtocol(log);

#pragma warning disable CS0612
            // The second argument skips and the third limits: skipping 1 of clinic 30121's three
            // logs, with room for 5, gives logs[1] and logs[2]. Skip 0, limit 1 gives logs[0].
            // logs[3] is never included.
            Assert.Equal(new[] { logs[1].id, logs[2].id }, await repository.GetClinicPrescriptionsIds(30121, 1, 5));
            Assert.Equal(new[] { logs[0].id }, await repository.GetClinicPrescriptionsIds(30121, 0, 1));
#pragma warning restore CS0612
        }
    }
}
