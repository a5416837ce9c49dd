/*
 * Checks the rules that saving a protocol rests on, working on Converter output and Drug
 * extensions instead of stored records, except for one test that saves through the repository. The
 * rules checked are: the order in which a drug's cancellation time and status are chosen; what
 * happens to ids that are not numbers; how an infusion and its components end together; how the
 * header status follows its drugs; and how warnings are grouped. Records are picked by Level 3010
 * with the drug key in TextValue, or by IsHeader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ECPLib.Checkup.Models;
using ECPLib.Common.Drugs.Models;
using ECPLib.Common.Patient.Models;
using MongoDB.Bson;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.ECPIntegration.Extensions;
using RENRILIO.ECPIntegration.Storage;
using RENRILIO.ECPIntegration.Storage.Exceptions;
using Xunit;

namespace RENRILIO.ECPIntegration.Tests
{
    /// <summary>
    /// The rules that saving a protocol rests on.
    /// </summary>
    public class ProtocolRulesTests
    {
        /// <summary>
        /// Protocol creation time fixed in UTC, passed to GetCancellationTimeAndStatus so the
        /// phantom case can be compared exactly.
        /// </summary>
        private static readonly DateTime Created = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Runs the conversion alone into a plain list, with no storage. Passing false for
        /// throwIfNeed makes bad ids leave records out instead of throwing.
        /// </summary>
        private static async Task<List<RENRILIORecord>> Convert(CheckLog checkLog, bool throwIfNeed = true)
        {
            var records = new List<RENRILIORecord>();
            await Converter.Convert(checkLog, throwIfNeed, null, records, new WarningsRepo(TestData.Umkb()));
            return records;
        }

        [Fact]
        public void A_drug_is_phantom_before_repealed_and_repealed_before_its_schedule_ends()
        {
            // The ObjectId embeds this time, and its CreationTime is the cancellation time
            // expected when repealproto is set.
            var repealProto = ObjectId.GenerateNewId(new DateTime(2023, 3, 4, 5, 6, 7, DateTimeKind.Utc));
            // 86400000 ms is one day after the Unix epoch, so the schedule ends at 1970-01-02 UTC.
            var schedule = new DrugSchedule { dateFinish = 86400000 };

            // The first case that applies wins. A phantom drug gets Created and Obsolete even
            // though it is repealed. A repealed drug with repealproto gets the proto's time even
            // with repealdate and schedule set. "2023_05" without a proto gives 2023-06-01. An
            // unparsable repealdate gives now. An unrepealed drug takes its schedule end; with
            // nothing set, it gets CancellationTimeMax.
            Assert.Equal((Created, RENRILIODataStatus.Obsolete),
                new Drug { phantom = true, repeal = true, repealproto = repealProto.ToString() }.GetCancellationTimeAndStatus(Created));
            Assert.Equal((repealProto.CreationTime, RENRILIODataStatus.Canceled),
                new Drug { repeal = true, repealproto = repealProto.ToString(), repealdate = "2023_05", schedule = schedule }.GetCancellationTimeAndStatus(Created));
            Assert.Equal((new DateTime(2023, 6, 1, 0, 0, 0, DateTimeKind.Utc), RENRILIODataStatus.Canceled),
                new Drug { repeal = true, repealdate = "2023_05", schedule = schedule }.GetCancellationTimeAndStatus(Created));
            var (repealedNow, status) = new Drug { repeal = true, repealdate = "May" }.GetCancellationTimeAndStatus(Created);
            Assert.Equal(RENRILIODataStatus.Canceled, status);
            Assert.InRange(repealedNow, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            Assert.Equal((new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), RENRILIODataStatus.Default),
                new Drug { schedule = schedule }.GetCancellationTimeAndStatus(Created));
            Assert.Equal((RENRILIORecord.CancellationTimeMax, RENRILIODataStatus.Default), new Drug().GetCancellationTimeAndStatus(Created));
        }

        [Fact]
        public async Task A_drug_or_component_id_that_is_not_a_number_fails_the_save_or_is_left_out_without_throwing()
        {
            var (repository, _) = TestData.NewRepository();
            var badDrug = TestData.CheckLog();
            // drugs[1] gets a word and drugs[2] an empty string as its id; in strict mode either
            // one makes AddProtocol throw.
            badDrug.drugs[1].id = "aspirin";
            var badComponent = TestData.CheckLog();
            badComponent.drugs[2].id = "";

            await Assert.ThrowsAsync<ConvertionFailedException>(() => repository.AddProtocol(badDrug));
            await Assert.ThrowsAsync<ConvertionFailedException>(() => repository.AddProtocol(badComponent));
            // A failed save leaves no protocol behind.
            Assert.Null(await repository.GetProtocol(badDrug.id));

            var badInfusion = TestData.CheckLog();
            badInfusion.liquids[0].id = "drip";
            // With throwIfNeed false, a bad liquid id drops both l1 and its component c1. A bad
            // component id drops only c1 and keeps l1.
            Assert.Equal(new[] { "d1", "d2" }, (await Convert(badInfusion, false)).Where(r => r.Level == 3010).Select(r => r.TextValue).OrderBy(k => k));
            badComponent = TestData.CheckLog();
            badComponent.drugs[2].id = "drip";
            Assert.Equal(new[] { "d1", "d2", "l1" }, (await Convert(badComponent, false)).Where(r => r.Level == 3010).Select(r => r.TextValue).OrderBy(k => k));
        }

        [Fact]
        public async Task An_infusion_ends_its_components_when_cancelled_and_ends_with_them_otherwise()
        {
            var cancelled = TestData.CheckLog();
            cancelled.liquids[0].repeal = true;
            cancelled.liquids[0].repealdate = "2023_05";
            var ending = TestData.CheckLog();
            // 4102444800000 ms is 2100-01-01 UTC; only the component's schedule ends then.
            ending.drugs[2].schedule = new DrugSchedule { dateFinish = 4102444800000 };

            var records = await Convert(cancelled);
            var component = records.Single(r => r.TextValue == "c1");
            // The component takes the liquid's repeal: its status is Cancelled, and its time is
            // 2023-06-01 from "2023_05".
            Assert.Equal(RENRILIODataStatus.Cancelled, component.Status);
            Assert.Equal(new DateTime(2023, 6, 1, 0, 0, 0, DateTimeKind.Utc), component.CancellationTime);

            records = await Convert(ending);
            // An unrepealed infusion ends when its component's schedule ends.
            Assert.Equal(new DateTime(2100, 1, 1, 0, 0, 0, DateTimeKind.Utc), records.Single(r => r.TextValue == "l1").CancellationTime);
        }

        [Fact]
        public async Task The_header_is_cancelled_by_repeal_then_completed_without_drugs_then_cancelled_when_no_drug_is_active()
        {
            // Applies one change to a fresh check log, converts it, and returns its single header
            // record.
            async Task<RENRILIORecord> Header(Action<CheckLog> change)
            {
                var checkLog = TestData.CheckLog();
                change(checkLog);
                return (await Convert(checkLog)).Single(r => r.IsHeader);
            }

            // A repealed log gives a Cancelled header whatever its drugs are.
            Assert.Equal(RENRILIODataStatus.Cancelled, (await Header(l => l.repeal = true)).Status);
            var empty = await Header(l => { l.drugs.Clear(); l.liquids.Clear(); });
            // A log with no drugs and no liquids is Completed, with its cancellation time equal to
            // its creation time.
            Assert.Equal((RENRILIODataStatus.Completed, empty.CreationTime), (empty.Status, empty.CancellationTime.Value));
            var repealed = await Header(l => l.drugs.Concat(l.liquids).ToList().ForEach(d => { d.repeal = true; d.repealdate = "2023_05"; }));
            // When every drug and liquid is repealed with "2023_05", the header is Cancelled at
            // 2023-06-01.
            Assert.Equal((RENRILIODataStatus.Cancelled, new DateTime(2023, 6, 1, 0, 0, 0, DateTimeKind.Utc)), (repealed.Status, repealed.CancellationTime.Value));
            var active = await Header(l => l.drugs[0].repeal = true);
            // One repealed drug among several leaves the header Active with no end.
            Assert.Equal((RENRILIODataStatus.Active, RENRILIORecord.CancellationTimeMax), (active.Status, active.CancellationTime.Value));
        }

        [Fact]
        public void ProcessWarnings_groups_each_interdrug_pair_in_either_order_and_drops_interdrug_warnings_without_two_subjects()
        {
            // An interdrug warning with one subject per drug key, typed so that its group is
            // "interdrug".
            Warning Interdrug(double value, params string[] keys) => new()
            {
                type = "interdrug_x", value = value, subjects = keys.Select(k => new WarningSubject { drugkey = k }).ToList()
            };
            var warnings = new List<Warning>
            {
                Interdrug(0.3, "ab", "cd"),
                Interdrug(0.9, "cd", "ab"),
                Interdrug(0.5, "ac", "bd"),
                Interdrug(1, "ab", "cd", "ef"),
                Interdrug(1, "ab"),
                new() { type = "dose_high", value = 0.2, subjects = new() },
                new() { type = "dose_low", value = 0.4, subjects = new() }
            };

            var processed = Converter.ProcessWarnings(warnings);

            // Trace: (ab,cd) 0.3 and (cd,ab) 0.9 form one group kept as 0.9, while (ac,bd) 0.5 is
            // a different pair. The warnings with three subjects and with one subject are dropped.
            // dose_high 0.2 and dose_low 0.4 group as "dose" kept as 0.4. In each group the kept
            // value is the larger, which here is also the later.
            Assert.Equal(new[] { ("dose", 0.4), ("interdrug", 0.5), ("interdrug", 0.9) }, processed.Select(p => (p.Item1, p.Item2.value)).OrderBy(p => p));
        }
    }
}
