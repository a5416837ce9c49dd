/*
 * Turns drug check logs and patient data into flat lists of RENRILIORecord entries that are linked
 * into trees through header, parent and root ids. Convert is the entry point for a check log: it
 * drops drugs already tied to a protocol, stamps the rest through SetCheckLog, and builds infusion
 * records with their component drugs. It then converts standalone drugs through ConvDrug, which
 * combines ParseDrug2 and ExtractFacts2, and derives the protocol header's status from the drug
 * records. Finally it adds one record per significant warning group from ProcessWarnings.
 * ConvertPatient separately builds the master, anthropometric and diagnosis records for one
 * patient.
 */
using RENRILIO.CoreLib.Constants;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.ECPIntegration.Constants;
using RENRILIO.ECPIntegration.Extensions;
using ECPLib.Checkup.Models;
using ECPLib.Common.Drugs.Models;
using ECPLib.Common.General.Models;
using ECPLib.Common.Patient.Models;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Patient = ECPLib.Common.Patient.Models.Patient;
using RENRILIO.CoreLib.Utils;
using RENRILIO.CoreLib.Data.Enums.Promts;

namespace RENRILIO.ECPIntegration.Storage
{
    internal static class Converter
    {
        #region WarningsConvertation
        /// <summary>
        /// Группирует предупреждения по типу, а взаимодействия препаратов - по паре препаратов, и выбирает по одному значимому предупреждению на группу.
        /// </summary>
        internal static List<(string, Warning)> ProcessWarnings(List<Warning> warnings)
        {
            // A warning counts as an interaction when its type prefix before the first underscore
            // matches "interdrug" in any case and it has exactly two subjects. An interaction with
            // another subject count lands in neither set and is dropped.
            var interDrugWarnings = warnings
                .Where(w => w.type.Split('_')[0].ToLower() == "interdrug" && w.subjects.Count == 2);

            // The group key is the type prefix as written, not lowercased, so "Dose_a" and
            // "dose_b" form two groups. A type without an underscore is its own key. This key is
            // later passed to the warnings repository, so it decides which record id a group maps
            // to.
            var normalWarnings = warnings.Where(w => w.type.Split('_')[0].ToLower() != "interdrug")
                            .GroupBy(w => w.type.Split('_')[0], (k, v) => (k, v.ToList())).ToList();

            // Interaction warnings are keyed by the sorted pair of both drug keys. This makes the
            // pair order irrelevant: keys "ba" and "dc" give the same group either way round.
            var interDrugGroups = interDrugWarnings.Select(w => (new[] { w.subjects[0].drugkey?.ToLower(), w.subjects[1].drugkey?.ToLower() }, w)).ToList();

            // Each pair is sorted in place inside its tuple, so the GroupBy below sees one
            // canonical order.
            interDrugGroups.ForEach(d => Array.Sort(d.Item1, StringComparer.Ordinal));

            // The two sorted keys joined with a newline form the grouping key. Each resulting
            // group is labelled "interdrug", so every interaction group later resolves to the same
            // repository entry.
            var interdrugGrouped = interDrugGroups.GroupBy(i => string.Join("\n", i.Item1), (k, v) => ("interdrug", v.Select(i => i.w).ToList()));

            // Interaction groups follow the ordinary groups, so the returned list keeps that
            // order.
            normalWarnings.AddRange(interdrugGrouped);

            // GetMeanfullWarning reduces a group to one warning. Groups for which it yields null
            // are dropped, so callers only see non-null warnings paired with their group key.
            return normalWarnings
                .Select(g => (g.Item1, g.Item2.GetMeanfullWarning()))
                .Where(w => w.Item2 != null).ToList();

        }
        #endregion



        /// <summary>
        /// Converts one check log and appends its records to allRecords only on success. Errors
        /// collect in one builder. With throwIfNeed set, ThrowIfNeed is called after each checked
        /// item, so the first failure can stop the run. The passed CheckLog and its drug lists are
        /// changed in place: drugs are removed, the id is replaced and each drug's proto fields are
        /// rewritten.
        /// </summary>
        internal static async Task Convert(CheckLog checkLog, bool throwIfNeed, Guid? diagnosisHeader, List<RENRILIORecord> allRecords, WarningsRepo repo)
        {
            // Shared by every Check call and every id-parse message below, so a single ThrowIfNeed
            // reports everything gathered so far.
            var errorsBuilder = new StringBuilder();
            // allRecords may already hold other logs' records (AddProtocols), so this log's records
            // are gathered apart: only they decide its header's status and root.
            var records = new List<RENRILIORecord>();

            // A log may come without either list (see SetCheckLog); it then counts as empty.
            var drugs = checkLog.drugs ?? new List<Drug>();
            var liquids = checkLog.liquids ?? new List<Drug>();
            // Drugs not marked for editing that already carry protocol data are dropped. This must
            // run before SetCheckLog: that call sets edit to false and fills proto on every drug,
            // so running it first would make this filter remove the whole list.
            drugs.RemoveAll(d => !d.edit && (d.proto_key != null || d.proto_date != null || d.proto != null));
            liquids.RemoveAll(l => !l.edit && (l.proto_key != null || l.proto_date != null || l.proto != null));

            // SetCheckLog replaces the id with a fresh Guid string, so head_id below never comes
            // from the incoming id.
            checkLog = SetCheckLog(checkLog);


            // TryConvertId tries an ObjectId first and then a Guid. The else branch at the end
            // only writes an error and converts nothing.
            if (TryConvertId(checkLog.id, out var head_id))
            {
                // A missing or non-numeric patient id falls back to the system patient.
                var patientID = ulong.TryParse(checkLog.patientid, out var p_id) ? p_id : RENRILIOConstants.SystemPatient;
                // Doctor and clinic use Parse rather than TryParse. A non-empty value that is not
                // a number throws here instead of falling back to the system constant.
                var doctID = string.IsNullOrEmpty(checkLog.doctor_id) ? RENRILIOConstants.SystemDoctor : ulong.Parse(checkLog.doctor_id);
                var clinicID = string.IsNullOrEmpty(checkLog.clinic_id) ? RENRILIOConstants.SystemLPU : ulong.Parse(checkLog.clinic_id);

                ulong? depID = null;

                // The department is optional, and a value that fails to parse simply leaves it
                // null.
                if (ulong.TryParse(checkLog.dep_id, out var dd))
                {
                    depID = dd;
                }

                // The log date is in milliseconds since the Unix epoch; for example 86 400 000
                // lands one day after it. The kind is left unspecified here, while ParseDrug2
                // builds its times as UTC.
                var dateTime = new DateTime(1970, 1, 1, 0, 0, 0).AddMilliseconds(checkLog.date);

                var checkLogDoc = checkLog.ToBsonDocument();

                // Drugs and liquids become records of their own, so they are removed from the BSON
                // the header stores.
                checkLogDoc.Remove("drugs");
                checkLogDoc.Remove("liquids");

                // Infusions are handled first because each one removes its component drugs from
                // drugs. The standalone loop below then does not convert those drugs a second
                // time.
                foreach (var drug in liquids)
                {
                    if(drug.group != null)
                    {
                        // Check appends any problems to errorsBuilder and returns whether this
                        // infusion may be converted.
                        var valid = drug.Check(errorsBuilder);


                        if (throwIfNeed) errorsBuilder.ThrowIfNeed();


                        // An infusion's components are the drugs that share its group value.
                        var liq = drugs.Where(d => d.group == drug.group).ToList();
                        // Components are removed even when the infusion is invalid and skipped, so
                        // they never appear as standalone drugs either.
                        drugs.RemoveAll(d => d.group == drug.group);

                        // An infusion that fails Check is skipped with its components, as standalone
                        // drugs are.
                        if (!valid) continue;


                        // ConvDrug puts the ParseDrug2 record first, so liqRecords[0] is the
                        // infusion's own record and any further entries are its fact and parameter
                        // records.
                        var liqRecords = ConvDrug(drug, patientID, doctID, clinicID, depID, head_id, dateTime);


                        var drugsrecords = new List<RENRILIORecord>();
                        foreach (var dr in liq)
                        {
                            var componentValid = dr.Check(errorsBuilder);
                            if(throwIfNeed) errorsBuilder.ThrowIfNeed();
                            if (!componentValid) continue;

                            // Each component record is parented to the infusion record. Its fact
                            // and parameter records hang under the component itself.
                            var converted = ConvDrug(dr, patientID, doctID, clinicID, depID, head_id, dateTime, liqRecords[0].Id);


                            drugsrecords.AddRange(converted);
                        }

                        // A cancelled infusion cancels every component record, including their
                        // fact and parameter records, at the infusion's cancellation time.
                        if (liqRecords[0].Status == CoreLib.Data.Enums.RENRILIODataStatus.Cancelled)
                        {
                            foreach (var r in drugsrecords)
                            {
                                r.Status = CoreLib.Data.Enums.RENRILIODataStatus.Cancelled;
                                r.CancellationTime = liqRecords[0].CancellationTime;
                            }
                        }
                        else
                        {
                            if (drugsrecords.Any())
                            {
                                // When every component is completed, all infusion records become
                                // completed with a cancellation time equal to their creation time,
                                // so the span is zero.
                                if (drugsrecords.All(r => r.Status == CoreLib.Data.Enums.RENRILIODataStatus.Completed))
                                {
                                    foreach (var lr in liqRecords)
                                    {
                                        lr.Status = CoreLib.Data.Enums.RENRILIODataStatus.Completed;
                                        lr.CancellationTime = lr.CreationTime;
                                    }
                                }
                                else
                                {
                                    // Otherwise the infusion ends with its latest component. For
                                    // example, components ending at 10:00 and 12:00 give all
                                    // infusion records 12:00. Their status is not changed here.
                                    var max = drugsrecords.Max(b => b.CancellationTime);

                                    foreach (var lr in liqRecords)
                                    {
                                        lr.CancellationTime = max;
                                    }
                                }
                            }
                        }


                        // The infusion's records come before its components' records in the list.
                        records.AddRange(liqRecords);
                        records.AddRange(drugsrecords);

                    }
                    else
                    {
                        // An infusion without a group cannot be matched to components, so it is
                        // reported and not converted.
                        errorsBuilder.Append("drug group is null!\n");
                    }



                    if (throwIfNeed) errorsBuilder.ThrowIfNeed();
                }

                // Only drugs that were not claimed as infusion components remain here.
                foreach (var drug in drugs)
                {
                    // A drug that fails Check gets no ThrowIfNeed in this loop. Its errors surface
                    // at the ThrowIfNeed after the warnings.
                    if (drug.Check(errorsBuilder))
                    {
                        if (throwIfNeed) errorsBuilder.ThrowIfNeed();
                        // ParseDrug2 throws ArgumentException for a drug id that is not numeric.
                        // That exception leaves Convert whatever throwIfNeed is.
                        var r = ConvDrug(drug, patientID, doctID, clinicID, depID, head_id, dateTime);
                        records.AddRange(r);
                    }
                }

                // The protocol header stores the log's BSON without the drug lists and takes
                // head_id for all three id arguments. The status and end time are decided below
                // from the drug records.
                var header = new RENRILIORecord(head_id, head_id, head_id, dateTime, checkLogDoc)
                {
                    EndId = (RENRILIOId)ConverterConstants.Pharm,
                    Type = RENRILIODataType.MasterComponent,
                    CreationTime = dateTime,
                    ParsingPromt = new ParsingPromt(valueType: ValueContentType.Empty, bsonType: BsonContentType.Full, aType: ValueAContentType.Empty, bType: ValueBContentType.Empty, cType: ValueCContentType.Empty, dType: ValueDContentType.Empty),
                    ClinicId = clinicID,
                    PatientId = patientID,
                    DoctorId = doctID,
                };

                // A department of zero is treated like a missing one and is not set on the header.
                if (depID is ulong dd2 && dd2 > 0)
                {
                    header.DepartmentId = depID;
                }

                // This query is lazy and is evaluated only by the last branch below.
                var actveDrugs = records.Where(r => r.Status == RENRILIODataStatus.Active);

                // The first matching rule wins. A repealed log is cancelled at the current UTC
                // time. If every record is completed, and this includes a log that produced no
                // records, the header is completed with no span.
                if (checkLog.repeal)
                {
                    header.CancellationTime = DateTime.UtcNow;
                    header.Status = RENRILIODataStatus.Cancelled;
                }
                else if (records.All(r => r.Status == RENRILIODataStatus.Completed))
                {
                    header.CancellationTime = header.CreationTime;
                    header.Status = RENRILIODataStatus.Completed;
                }
                else if (records.All(r => r.Status == RENRILIODataStatus.Completed || r.Status == RENRILIODataStatus.Cancelled))
                {
                    // A mix of completed and cancelled records cancels the header at the latest
                    // cancellation time. For example, completed at 9:00 and cancelled at 11:00
                    // gives a cancelled header at 11:00.
                    header.CancellationTime = records.Max(r => r.CancellationTime);
                    header.Status = RENRILIODataStatus.Cancelled;
                }
                else if (actveDrugs.Any())
                {
                    // With any active record the header stays active until the latest end among
                    // the active records only. If no rule matches, the header keeps whatever
                    // status its constructor gave it.
                    header.CancellationTime = actveDrugs.Max(r => r.CancellationTime);
                    header.Status = RENRILIODataStatus.Active;
                }



                // The header is added after the status rules, so it is not counted in them.
                records.Add(header);

                #region Warnings
                if (checkLog.warnings != null)
                {
                    // Each processed entry pairs a group key with the one warning chosen for it.
                    var processed = ProcessWarnings(checkLog.warnings);
                    foreach (var w in processed)
                    {
                        if (w.Item2 != null)
                        {
                            // The repository maps the group key to a record id. When the result is
                            // not a ulong, the warning is skipped without an error.
                            var id = await repo.Get(w.Item1);

                            if (id is ulong u)
                            {
                                // Warning records copy the header's status and times. They have to
                                // be built after the header's status is settled, or they would
                                // carry the constructor defaults.
                                var newRecord = new RENRILIORecord()
                                {
                                    PatientId = header.PatientId,
                                    DoctorId = header.DoctorId,
                                    ClinicId = header.ClinicId,
                                    DepartmentId = header.DepartmentId,
                                    CreationTime = header.CreationTime,
                                    CancellationTime = header.CancellationTime,
                                    Status = header.Status,
                                    HeaderId = header.HeaderId,
                                    RootId = header.RootId,
                                    Type = RENRILIODataType.Component,
                                    EndId = (RENRILIOId)u,
                                    Level = 253,
                                    StartId = header.HeaderId,
                                    ValueA = w.Item2.value
                                };

                                records.Add(newRecord);
                            }
                        }
                    }

                }
                #endregion

                // This is the last chance to throw before anything reaches allRecords. If it
                // throws, no record from this log, including the header and the warning records,
                // is added.
                if (throwIfNeed) errorsBuilder.ThrowIfNeed();

                // When a diagnosis header is given, the protocol hangs under it and every record of
                // this log is re-rooted to it. Warning records added above are included.
                if (diagnosisHeader is not null)
                {
                    // The header's StartId then points at the diagnosis header instead of head_id.
                    header.StartId = new RENRILIOId((Guid)diagnosisHeader);

                    foreach (var r in records)
                    {
                        r.RootId = new RENRILIOId((Guid)diagnosisHeader);
                    }
                }

                // Records join the shared list only here, so a log whose id fails to parse adds
                // nothing.
                allRecords.AddRange(records);
            }
            else
            {

                // The message includes the raw id, or "null", to identify which log failed.
                errorsBuilder.Append("Failed to parse checkLog.Id to RENRILIOId! (Guid or ObjectId required!). Id: ");
                errorsBuilder.Append(checkLog.id ?? "null");
                errorsBuilder.AppendLine();

                if (throwIfNeed) errorsBuilder.ThrowIfNeed();
            }
        }


        /// <summary>
        /// Builds the main record for one drug and hangs it under protocolId. Its Value holds the
        /// drug key as UTF-8 bytes, and the whole drug is stored as BSON. A drug id that is not a
        /// ulong throws ArgumentException with an empty message, so every caller has to accept that
        /// exception or check the id first.
        /// </summary>
        internal static RENRILIORecord ParseDrug2(Drug drug, ulong patientId, ulong? doctorId, ulong? clinicId, ulong? department, RENRILIOId protocolId, DateTime creationTime, RENRILIOId? parent = null, RENRILIOId? rootId = null)
        {
            if (ulong.TryParse(drug.id, out var id))
            {
                // The drug itself decides its status and cancellation time, with the protocol's
                // creation time as the reference point.
                var (canceltime, status) = drug.GetCancellationTimeAndStatus(creationTime);

                // A drug date of 0 means none was given, so the protocol time is used. Otherwise
                // the milliseconds are counted from the Unix epoch as UTC.
                var time = drug.date == 0 ? creationTime : (new DateTime(1970, 1, 1, 0, 0, 0, kind: DateTimeKind.Utc)).AddMilliseconds(drug.date);

                var bson = drug.ToBsonDocument();

                // The key is stored as the record's value, and the parsing prompt below marks that
                // value as UTF-8 text.
                byte[]? text = CoreLib.Utils.BytesParser.ConvertTextByUTF8(drug.key);

                // protocolId fills the first two constructor arguments. Fact and parameter records
                // later take HeaderId and RootId from this record.
                var record = new RENRILIORecord(protocolId, protocolId, bson, null, rootId)
                {
                    CreationTime = time,
                    CancellationTime = canceltime,
                    ParentId = parent,
                    Level = 3010,

                    EndId = (RENRILIOId)IdConverter.ConvertBigIdToUlongId(id),
                    Type = RENRILIODataType.Component,
                    Status = status,
                    DepartmentId = department,

                    #region prompts
                    ParsingPromt = new ParsingPromt(valueType: ValueContentType.UTF8Text, bsonType: BsonContentType.Full, aType: ValueAContentType.Empty, bType: ValueBContentType.Empty, cType: ValueCContentType.Empty, dType: ValueDContentType.Empty),

                    ClinicId = clinicId,
                    PatientId = patientId,
                    DoctorId = doctorId,
                    Value = text
                    #endregion
                };

                return record;
            }

            // Reached only when drug.id is not a ulong.
            throw new ArgumentException("");
        }

        /// <summary>
        /// Builds the child records for a drug: an MNN fact, duration and frequency parameters, a
        /// pharmaceutical form, an administration method, and one record per dosage entry. Each
        /// record is created only when its source field is present. Every one copies the drug
        /// record's status, cancellation time and creation time, so later status changes made by
        /// Convert have to be applied to these records as well.
        /// </summary>
        internal static List<RENRILIORecord> ExtractFacts2(Drug drug, RENRILIORecord drugRecord)
        {
            var records = new List<RENRILIORecord>();

            if (!string.IsNullOrEmpty(drug.mnnid))
            {
                // The MNN fact uses a different constructor form, takes only the patient id from
                // the drug record and leaves clinic, doctor and department unset.
                var mnnrecord = new RENRILIORecord(null, drugRecord.HeaderId, drugRecord.CreationTime, null, null, drugRecord.RootId)
                {
                    EndId = (RENRILIOId)IdConverter.ConvertBigIdToUlongId(drug.mnnid),
                    Type = RENRILIODataType.Fact,
                    Status = drugRecord.Status,
                    CancellationTime = drugRecord.CancellationTime,
                    CreationTime = drugRecord.CreationTime,
                    PatientId = drugRecord.PatientId
                };

                records.Add(mnnrecord);
            }

            // Duration and frequency must be ulong strings; any other value is skipped silently
            // rather than reported.
            if (!string.IsNullOrEmpty(drug.duration_id) && ulong.TryParse(drug.duration_id, out var duration))
            {
                var durrecord = new RENRILIORecord(drugRecord.Id, drugRecord.HeaderId, null, null, drugRecord.RootId)
                {
                    CreationTime = drugRecord.CreationTime,
                    CancellationTime = drugRecord.CancellationTime,
                    Level = 3015,

                    EndId = (RENRILIOId)IdConverter.ConvertBigIdToUlongId(duration),
                    Type = RENRILIODataType.Parameter,
                    Status = drugRecord.Status,

                    ClinicId = drugRecord.ClinicId,
                    PatientId = drugRecord.PatientId,
                    DoctorId = drugRecord.DoctorId,
                    DepartmentId = drugRecord.DepartmentId
                };

                records.Add(durrecord);
            }

            if (!string.IsNullOrEmpty(drug.freq_id) && ulong.TryParse(drug.freq_id, out var freq))
            {
                var freqrecord = new RENRILIORecord(drugRecord.Id, drugRecord.HeaderId, null, null, drugRecord.RootId)
                {
                    CreationTime = drugRecord.CreationTime,
                    Level = 3014,

                    EndId = (RENRILIOId)IdConverter.ConvertBigIdToUlongId(freq),
                    Type = RENRILIODataType.Parameter,
                    Status = drugRecord.Status,

                    ClinicId = drugRecord.ClinicId,
                    PatientId = drugRecord.PatientId,
                    DoctorId = drugRecord.DoctorId,
                    DepartmentId = drugRecord.DepartmentId,
                    CancellationTime = drugRecord.CancellationTime
                };

                records.Add(freqrecord);
            }

            if (drug.dosage != null)
            {

                // A form of "0" is treated the same as a missing one. The form id goes into ValueA
                // under the shared form EndId, while the method below uses its own id as the
                // EndId.
                if (!string.IsNullOrEmpty(drug.dosage.form) && drug.dosage.form !="0")
                {
                    var formrecord = new RENRILIORecord(drugRecord.Id, drugRecord.HeaderId, null, null, drugRecord.RootId)
                    {
                        CreationTime = drugRecord.CreationTime,
                        Level = 3012,

                        EndId = (RENRILIOId)ConverterConstants.PharmFormId,
                        Type = RENRILIODataType.Parameter,
                        Status = drugRecord.Status,

                        ClinicId = drugRecord.ClinicId,
                        PatientId = drugRecord.PatientId,
                        DoctorId = drugRecord.DoctorId,
                        DepartmentId = drugRecord.DepartmentId,
                        CancellationTime = drugRecord.CancellationTime,

                        ValueA = (double)CoreLib.Utils.IdConverter.ConvertBigIdToUlongId(drug.dosage.form)
                    };

                    records.Add(formrecord);
                }

                // The method follows the same rule, where "0" means not set.
                if (!string.IsNullOrEmpty(drug.dosage.method) && drug.dosage.method != "0")
                {

                    var framerecord = new RENRILIORecord(drugRecord.Id, drugRecord.HeaderId, null, null, drugRecord.RootId)
                    {
                        Level = 3013,

                        EndId = (RENRILIOId)IdConverter.ConvertBigIdToUlongId(drug.dosage.method),
                        Type = RENRILIODataType.Parameter,
                        Status = drugRecord.Status,

                        ClinicId = drugRecord.ClinicId,
                        PatientId = drugRecord.PatientId,
                        DoctorId = drugRecord.DoctorId,
                        DepartmentId = drugRecord.DepartmentId,
                        CancellationTime = drugRecord.CancellationTime,
                        CreationTime = drugRecord.CreationTime
                    };

                    records.Add(framerecord);
                }

                if (drug.dosage.dosage != null)
                {
                    // Each dosage entry becomes its own record. Value 1 and its unit id go to
                    // ValueA and ValueB, and value 2 and its unit id go to ValueC and ValueD.
                    foreach (var item in drug.dosage.dosage)
                    {
                        var dosrecord = new RENRILIORecord(drugRecord.Id, drugRecord.HeaderId, null, null, drugRecord.RootId)
                        {
                            Level = 3011,

                            EndId = (RENRILIOId)ConverterConstants.DosageId,
                            Type = RENRILIODataType.Parameter,
                            Status = drugRecord.Status,

                            ClinicId = drugRecord.ClinicId,
                            PatientId = drugRecord.PatientId,
                            DoctorId = drugRecord.DoctorId,
                            DepartmentId = drugRecord.DepartmentId,
                            CancellationTime = drugRecord.CancellationTime,
                            CreationTime = drugRecord.CreationTime,

                            ValueA = item.value_1,
                            ValueB = ParseDosageId(item.id_1),
                            ValueC = item.value_2,
                            ValueD = ParseDosageId(item.id_2)

                        };

                        records.Add(dosrecord);
                    }
                }
            }


            return records;
        }

        #region Patient

        /// <summary>
        /// Builds a patient's records: the patient master record, a parameters tree for sex, birth
        /// date, weight and height, and one header per non-empty list of main diagnoses,
        /// co-diagnoses and allergies with one record per concept under it. Optional status,
        /// cancellation and creation values override those fields on every record at the end. Only
        /// the sex records and the concept records receive departmentId.
        /// </summary>
        public static bool ConvertPatient(Patient patient, ulong patientId, ulong? doctorId, ulong? clinicId,
            ulong? departmentId, RENRILIODataStatus? status, DateTime? CancelledAt, DateTime? creayedAt,
            out List<RENRILIORecord> records)
        {
            records = new List<RENRILIORecord>();

            var patientRecord = new RENRILIORecord(patient.ToBsonDocument(), null)
            {
                EndId = (RENRILIOId)ConverterConstants.AdditionalInformation,
                Type = RENRILIODataType.MasterComponent,
                Status = RENRILIODataStatus.Active,

                ParsingPromt = new ParsingPromt(valueType: ValueContentType.Empty, bsonType: BsonContentType.Full, aType: ValueAContentType.Empty, bType: ValueBContentType.Empty, cType: ValueCContentType.Empty, dType: ValueDContentType.Empty),

                ClinicId = clinicId,
                PatientId = patientId,
                DoctorId = doctorId,
            };

            records.Add(patientRecord);

            // This tree is collected apart so it can be dropped when the patient has no
            // parameters.
            var patientParams = new List<RENRILIORecord>();

            var parameters = new RENRILIORecord()
            {
                EndId = (RENRILIOId)ConverterConstants.ConstantParameters,
                Type = RENRILIODataType.MasterComponent,
                Status = RENRILIODataStatus.Active,

                ClinicId = clinicId,
                PatientId = patientId,
                DoctorId = doctorId,
            };

            patientParams.Add(parameters);

            var antropometric = new RENRILIORecord(parameters.Id, parameters.Id, null, null, null)
            {
                EndId = (RENRILIOId)ConverterConstants.Antrophometric,
                Type = RENRILIODataType.Component,
                Status = RENRILIODataStatus.Active,

                ClinicId = clinicId,
                PatientId = patientId,
                DoctorId = doctorId,
            };

            patientParams.Add(antropometric);

            if (patient.sex is not null)
            {
                // The sex record is added even when the value is unrecognised. In that case ValueA
                // stays unset and no male or female record is created.
                var sex = new RENRILIORecord(antropometric.Id, parameters.Id, null, null, null)
                {
                    EndId = (RENRILIOId)ConverterConstants.Sex,
                    Type = RENRILIODataType.Parameter,
                    Status = RENRILIODataStatus.Active,

                    DepartmentId = departmentId,
                    ClinicId = clinicId,
                    PatientId = patientId,
                    DoctorId = doctorId,
                };

                // Matching ignores case and accepts Latin and Cyrillic forms. Male values give
                // ValueA 1 plus a MaleSex record, and female values give 2 plus a FemaleSex
                // record.
                switch (patient.sex.ToLower())
                {
                    case "м":
                    case "m":
                    case "male":
                    case "man":
                    case "муж":
                    case "мужской":
                        sex.ValueA = 1;
                        var male = new RENRILIORecord(antropometric.Id, parameters.Id, null, null, null)
                        {
                            EndId = (RENRILIOId)ConverterConstants.MaleSex,
                            Type = RENRILIODataType.Parameter,
                            Status = RENRILIODataStatus.Active,

                            DepartmentId = departmentId,
                            ClinicId = clinicId,
                            PatientId = patientId,
                            DoctorId = doctorId,
                        };

                        patientParams.Add(male);

                        break;
                    case "женский":
                    case "жен":
                    case "ж":
                    case "f":
                    case "female":
                    case "woman":
                    case "w":
                        sex.ValueA = 2;

                        var female = new RENRILIORecord(antropometric.Id, parameters.Id, null, null, null)
                        {
                            EndId = (RENRILIOId)ConverterConstants.FemaleSex,
                            Type = RENRILIODataType.Parameter,
                            Status = RENRILIODataStatus.Active,

                            DepartmentId = departmentId,
                            ClinicId = clinicId,
                            PatientId = patientId,
                            DoctorId = doctorId,
                        };

                        patientParams.Add(female);

                        break;
                    default:
                        break;
                }
                patientParams.Add(sex);
            }

            if (patient.birthdate is not null)
            {
                var birth = new RENRILIORecord(antropometric.Id, parameters.Id, null, null, null)
                {
                    EndId = (RENRILIOId)ConverterConstants.BirthdateId,
                    Type = RENRILIODataType.Parameter,
                    Status = RENRILIODataStatus.Active,

                    ClinicId = clinicId,
                    PatientId = patientId,
                    DoctorId = doctorId,

                    ValueA = patient.birthdate
                };

                patientParams.Add(birth);
            }

            if (patient.weight is not null)
            {
                var weight = new RENRILIORecord(antropometric.Id, parameters.Id, null, null, null)
                {
                    EndId = (RENRILIOId)ConverterConstants.Weight,
                    Type = RENRILIODataType.Parameter,
                    Status = RENRILIODataStatus.Active,

                    ClinicId = clinicId,
                    PatientId = patientId,
                    DoctorId = doctorId,

                    ValueA = patient.weight
                };

                patientParams.Add(weight);
            }

            if (patient.growth is not null)
            {
                var height = new RENRILIORecord(antropometric.Id, parameters.Id, null, null, null)
                {
                    EndId = (RENRILIOId)ConverterConstants.Heigh,
                    Type = RENRILIODataType.Parameter,
                    Status = RENRILIODataStatus.Active,

                    ClinicId = clinicId,
                    PatientId = patientId,
                    DoctorId = doctorId,

                    ValueA = patient.growth
                };

                patientParams.Add(height);
            }

            // The first two entries are the parameters and anthropometric records, so more than
            // two means at least one real parameter. Otherwise both scaffolding records are
            // dropped.
            if (patientParams.Count > 2)
            {
                records.AddRange(patientParams);
            }

            #region Diseasies
            // An empty list is treated like null, so no header is created without concepts under
            // it.
            if (patient.disease is not null && patient.disease.Count > 0)
            {
                var header = new RENRILIORecord()
                {
                    EndId = (RENRILIOId)ConverterConstants.MainDiagnosisId,
                    Type = RENRILIODataType.MasterComponent,
                    Status = RENRILIODataStatus.Active,

                    ClinicId = clinicId,
                    PatientId = patientId,
                    DoctorId = doctorId,
                };

                records.Add(header);

                foreach (var concept in patient.disease)
                {
                    records.Add(ConvertConcept(concept, patientId, doctorId, clinicId, departmentId, header.Id, header.Id, RENRILIODataType.Component));
                }
            }

            if (patient.co_disease is not null && patient.co_disease.Count > 0)
            {
                var header = new RENRILIORecord()
                {
                    EndId = (RENRILIOId)ConverterConstants.CoDiagnosisId,
                    Type = RENRILIODataType.MasterComponent,
                    Status = RENRILIODataStatus.Active,

                    ClinicId = clinicId,
                    PatientId = patientId,
                    DoctorId = doctorId,
                };

                records.Add(header);

                foreach (var concept in patient.co_disease)
                {
                    records.Add(ConvertConcept(concept, patientId, doctorId, clinicId, departmentId, header.Id, header.Id, RENRILIODataType.Component));
                }
            }

            if (patient.allergy is not null && patient.allergy.Count > 0)
            {

                var header = new RENRILIORecord()
                {
                    EndId = (RENRILIOId)ConverterConstants.AllergyAnamnesisId,
                    Type = RENRILIODataType.MasterComponent,
                    Status = RENRILIODataStatus.Active,

                    ClinicId = clinicId,
                    PatientId = patientId,
                    DoctorId = doctorId,
                };

                records.Add(header);

                foreach (var concept in patient.allergy)
                {
                    // Allergy concepts are Parameter records and take the header's HeaderId as
                    // their header. The diagnosis lists use header.Id for both arguments and the
                    // Component type.
                    records.Add(ConvertConcept(concept, patientId, doctorId, clinicId, departmentId, header.Id, header.HeaderId, RENRILIODataType.Parameter));
                }
            }
            #endregion

            #region DateTimes
            // Each override replaces the values set above on every record, including the Active
            // status given to each record.
            if (status is not null)
            {
                foreach (var record in records)
                {
                    record.Status = (RENRILIODataStatus)status;
                }
            }

            if (CancelledAt is not null)
            {
                foreach (var record in records)
                {
                    record.CancellationTime = (DateTime)CancelledAt;
                }
            }

            if (creayedAt is not null)
            {
                foreach (var record in records)
                {
                    record.CreationTime = (DateTime)creayedAt;
                }
            }
            #endregion

            // The patient record is added unconditionally at the start, so this returns true on
            // every path.
            return records.Count > 0;
        }
        #endregion



        /// <summary>
        /// Returns the drug's own record first and its facts and parameters after it. Convert
        /// relies on that order when it uses the first element as an infusion's parent.
        /// </summary>
        internal static List<RENRILIORecord> ConvDrug(Drug drug, ulong patientId, ulong? doctorId, ulong? clinicId, ulong? department, RENRILIOId protocolId, DateTime creationTime, RENRILIOId? parent = null, RENRILIOId? rootId = null)
        {
            var result = new List<RENRILIORecord>();

            var drugRecord = ParseDrug2(drug, patientId, doctorId, clinicId, department, protocolId, creationTime, parent, rootId);
            result.Add(drugRecord);
            result.AddRange(ExtractFacts2(drug, drugRecord));

            return result;
        }

        /// <summary>
        /// Turns one diagnosis or allergy concept into a record whose EndId comes from the concept
        /// id. The full concept is kept as BSON.
        /// </summary>
        private static RENRILIORecord ConvertConcept(Concept concept, ulong patientId, ulong? doctorId, ulong? clinicId, ulong? departmentId, RENRILIOId parent, RENRILIOId header, RENRILIODataType dataType)
        {
            var bson = concept.ToBsonDocument();

            var record = new RENRILIORecord(parent, header, bson, null, null)
            {
                EndId = (RENRILIOId)IdConverter.ConvertBigIdToUlongId(concept.id),
                Level = 3004,
                Type = dataType,
                Status = RENRILIODataStatus.Active,

                ParsingPromt = new ParsingPromt(valueType: ValueContentType.Empty, bsonType: BsonContentType.Full, aType: ValueAContentType.Empty, bType: ValueBContentType.Empty, cType: ValueCContentType.Empty, dType: ValueDContentType.Empty),

                ClinicId = clinicId,
                PatientId = patientId,
                DoctorId = doctorId,
                DepartmentId = departmentId
            };

            return record;
        }

        #region Helpers
        /// <summary>
        /// Null stays null. Any other value has to be an unsigned integer string, or uint.Parse
        /// throws.
        /// </summary>
        private static double? ParseDosageId(string? id) => id is null ? null : ((double)uint.Parse(id));
        /// <summary>
        /// A 24-character hex id parses as an ObjectId and is tried first. Otherwise a Guid is
        /// tried. On failure id is still assigned and the result is false.
        /// </summary>
        public static bool TryConvertId(string checkLogId, out RENRILIOId id)
        {
            if (ObjectId.TryParse(checkLogId, out var objID))
            {
                id = new RENRILIOId(objID);
                return true;
            }
            else
            {
                var resid = Guid.TryParse(checkLogId, out Guid guid);
                id = new RENRILIOId(guid);

                return resid;
            }
        }

        /// <summary>
        /// Reverses the string conversion for the two hash id types. The byte array is read from
        /// its second byte: 12 bytes give an ObjectId and 16 bytes give a Guid. Any other id type
        /// yields an empty string and false.
        /// </summary>
        public static bool TryConvertId(RENRILIOId protocolId, out string result)
        {
            var arr = protocolId.ToByteArray();

            if (protocolId.Type == RENRILIOId.RENRILIOIdType.Hash_MongoObjectId)
            {
                var objId = new ObjectId(arr[1..13]);

                result = objId.ToString();

                return true;
            }
            else if (protocolId.Type == RENRILIOId.RENRILIOIdType.Hash_GUID)
            {
                result = new Guid(arr[1..17]).ToString();

                return true;
            }

            result = string.Empty;

            return false;
        }


        /// <summary>
        /// Gives every drug and infusion a fresh Guid key and rewrites each warning's subject keys
        /// to match, so warnings still point at the same drugs after the rekeying.
        /// </summary>
        private static void PreprocessChecklog(CheckLog log)
        {
            var dict = new Dictionary<string, string>();

            if (log.drugs is not null)
            {
                foreach (var drug in log.drugs)
                {
                    string oldKey = drug.key;

                    drug.key = Guid.NewGuid().ToString();

                    // TryAdd keeps the first mapping, so when two drugs share an old key, warnings
                    // follow the first drug.
                    dict.TryAdd(oldKey, drug.key);
                }
            }

            if (log.liquids is not null)
            {
                foreach (var liquid in log.liquids)
                {
                    string oldKey = liquid.key;

                    liquid.key = Guid.NewGuid().ToString();

                    dict.TryAdd(oldKey, liquid.key);
                }
            }

            if (log.warnings is not null)
            {
                foreach (var warning in log.warnings)
                {
                    if (warning.subjects != null)
                    {
                        foreach (var subject in warning.subjects)
                        {
                            // A subject key with no match in the map keeps its old value.
                            if (dict.TryGetValue(subject.drugkey, out string newKey))
                            {
                                subject.drugkey = newKey;
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Нужен для того, что могли приходить чек-логи без вышеперечисленных полей
        /// </summary>
        private static CheckLog SetCheckLog(CheckLog log)
        {
            // The protocol date uses local time, formatted as a four-digit year, an underscore and
            // a two-digit month, so month 7 gives "_07" at the end.
            var protocol_date = string.Format("{0:0000}_{1:00}", DateTime.Now.Year, DateTime.Now.Month);

            // Any id the log arrived with is overwritten, so each conversion gets a new protocol
            // id.
            log.id = Guid.NewGuid().ToString();

            if (log.liquids != null)
            {
                foreach (var liquid in log.liquids)
                {
                    // Each infusion and drug takes the log's date and id and its own key as
                    // proto_key. edit is set to false, which is why Convert has to filter the
                    // lists before calling this.
                    liquid.date = log.date;
                    liquid.proto = log.id;
                    liquid.proto_date = protocol_date;
                    liquid.proto_key = liquid.key;
                    liquid.edit = false;
                }
            }

            if (log.drugs != null)
            {

                foreach (var drug in log.drugs)
                {
                    drug.date = log.date;
                    drug.proto = log.id;
                    drug.proto_date = protocol_date;
                    drug.proto_key = drug.key;
                    drug.edit = false;
                }
            }

            return log;
        }
        #endregion
    }
}
