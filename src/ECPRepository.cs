/*
 * Stores and reads clinical protocols, patient data and gene-passport mutations as trees of
 * RENRILIORecord, using the EMC reader and writer, and maps them to and from CheckLog, Drug and
 * Patient models. On writes, Converter flattens a model into a record list, which is saved with
 * one AddRecordsTree, ReplaceRecords or AttachRecords call. On reads, a tree is fetched by header
 * id or as a patient mask, and the BsonValue of headers and level-3010 records is deserialized.
 * The entities repository resolves external codes and supplies patient identity, which is merged
 * with the patient's stored additional-information record. The constructor registers BSON class
 * maps that the CheckLog and Alert reads here rely on.
 */
using RENRILIO.CoreLib;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Entities;
using RENRILIO.CoreLib.Entities.Exceptions;
using RENRILIO.CoreLib.Entities.Models;
using RENRILIO.CoreLib.Exceptions;
using RENRILIO.CoreLib.Models;
using RENRILIO.CoreLib.Services.Interfaces;
using RENRILIO.CoreLib.Utils;
using RENRILIO.ECPIntegration.Constants;
using RENRILIO.ECPIntegration.Extensions;
using RENRILIO.ECPIntegration.Models;
using RENRILIO.ECPIntegration.Models.Mutations;
using RENRILIO.ECPIntegration.Storage;
using ECPLib.Common.Drugs.Models;
using ECPLib.Common.General.Models;
using ECPLib.Common.Patient;
using ECPLib.Common.Patient.Models;
using ECPLib.Common.Recipes.Models;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using SM.Measurer;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using UMKBCoreAPI.Models.Api.Responses;
using Patient = ECPLib.Common.Patient.Models.Patient;

namespace RENRILIO.ECPIntegration
{
    public class ECPRepository : IECPRepository
    {
        /// <summary>
        /// The reader and writer reach the record store, and the entities repository resolves
        /// external codes and patient identity; all six fields are set only in the constructor.
        /// </summary>
        internal readonly IEMCReader _renriLioReader;
        internal readonly IEMCWriter _renriLioWriter;
        internal readonly IEntitiesRepository _repository;
        internal readonly RENRILIO.ECPIntegration.Storage.WarningsRepo _warningsRepo;
        internal readonly IMeasurerProvider _measurerProvider;
        /// <summary>
        /// In the shown code only AddWarnings uses this collection, where it overwrites a header's
        /// BsonValue directly.
        /// </summary>
        private readonly IMongoCollection<RENRILIORecord> _coll;

        public ECPRepository(IEMCReader reader, IEMCWriter writer, IEntitiesRepository repo, IMeasurerProvider measurerProvider, RENRILIO.ECPIntegration.Storage.WarningsRepo warningsRepo, IMongoCollection<RENRILIORecord> coll)
        {
            _renriLioReader = reader;
            _renriLioWriter = writer;
            _repository = repo;
            _warningsRepo = warningsRepo;
            _measurerProvider = measurerProvider;
            _coll = coll;

            // BsonClassMap registrations are process-wide and RegisterClassMap throws for a type
            // that is already registered, so this check lets more than one repository be
            // constructed.
            if (!BsonClassMap.IsClassMapRegistered(typeof(Alert)))
            {
                BsonClassMap.RegisterClassMap<Alert>(cm =>
                {
                    // AutoMap runs first so every member is mapped, and the calls after it only
                    // rename the listed members to lowercase element names. SetIgnoreExtraElements
                    // lets documents that carry unknown fields deserialize without an error.
                    cm.AutoMap();
                    cm.MapMember(p => p.Code).SetElementName("code"); // Имя поля как в JSON
                    cm.MapMember(p => p.Level).SetElementName("level");
                    cm.MapMember(p => p.Sticky).SetElementName("sticky");
                    cm.MapMember(p => p.Message).SetElementName("message");
                    cm.MapMember(p => p.Title).SetElementName("title");
                    cm.SetIgnoreExtraElements(true);
                });
            }

            // CheckLog keeps its auto-mapped element names, and ignoring extra elements lets
            // stored protocol BSON with fields that CheckLog lacks still deserialize in
            // GetProtocol and UpsertMISAndGetFullPatient.
            if (!BsonClassMap.IsClassMapRegistered(typeof(CheckLog)))
            {
                BsonClassMap.RegisterClassMap<CheckLog>(cm =>
                {
                    cm.AutoMap();
                    cm.SetIgnoreExtraElements(true);
                });
            }
        }
        /// <summary>
        /// ReplaceDrugs uses this shared empty list in place of a null drug or liquid list, so its
        /// loops simply run zero times. Because the list is immutable, sharing it between calls
        /// cannot carry changes from one call to another.
        /// </summary>
        internal static readonly ImmutableList<Drug> EmptyDrugList = ImmutableList.Create<Drug>();
        internal static readonly ImmutableList<RENRILIOId> EmptyKeysList = ImmutableList.Create<RENRILIOId>();

        #region protocols

        public async Task AddProtocol(CheckLog checkLog)
        {
            // The convert histogram is disposed by hand right after conversion, so it times only
            // Converter.Convert. Saving is timed by a separate histogram.
            var metric1 = _measurerProvider.GetHistogram($"renrilio_ecp_AddProtocol_convert_duration");
            {
                var records = new List<RENRILIORecord>();
                // The protocol is converted with no diagnosis protocol id (default), so unlike
                // AddProtocolNew it is not linked to the patient's main diagnosis.
                await Converter.Convert(checkLog, true, default, records, _warningsRepo);
                metric1?.Dispose();

                // When conversion yields no records, no write is made.
                if (records.Any())
                {
                    using (_measurerProvider.GetHistogram($"renrilio_ecp_AddProtocol_saving_duration"))
                    {
                        await _renriLioWriter.AddRecordsTree(records);
                    }
                }
            }
        }

        public async Task AddProtocolNew(CheckLog checkLog)
        {
            // patientid has to parse as a ulong, because it is used to look up the patient's
            // main-diagnosis records. Any other value throws ArgumentException before anything is
            // read or written.
            if (ulong.TryParse(checkLog.patientid, out var patientId))
            {
                var metric1 = _measurerProvider.GetHistogram($"renrilio_ecp_AddProtocol_convert_duration");
                {
                    Guid? diagnosisProtocolId = default;
                    // All main-diagnosis records of the patient are read, and the first one with
                    // Active status is used. When that record's id holds a Guid, the Guid becomes
                    // the diagnosis protocol id that links the new protocol. In every other case
                    // the id stays null and the result is the same as AddProtocol.
                    var patientActiveProtocols = await _renriLioReader.GetPatientsRecordsByEntity(patientId, ConverterConstants.MainDiagnosisId, false);

                    var patientActiveProtocol = patientActiveProtocols.FirstOrDefault(d => d.Status == RENRILIODataStatus.Active);
                    if (patientActiveProtocol != null)
                    {
                        if (patientActiveProtocol.Id.TryGetGuid(out var guid))
                        {
                            diagnosisProtocolId = guid;
                        }
                    }

                    var newProtocolRecords = new List<RENRILIORecord>();
                    await Converter.Convert(checkLog, true, diagnosisProtocolId, newProtocolRecords, _warningsRepo);
                    metric1?.Dispose();

                    if (newProtocolRecords.Any())
                    {
                        using (_measurerProvider.GetHistogram($"renrilio_ecp_AddProtocol_saving_duration"))
                        {
                            await _renriLioWriter.AddRecordsTree(newProtocolRecords);
                        }
                    }
                }
            }
            else
            {
                throw new ArgumentException($"{nameof(checkLog.patientid)} must be ulong!");
            }
        }
        /// <param name="data"> Protocol and diagnosis protocol id</param>
        public async Task AddProtocols(List<(CheckLog, Guid?)> data)
        {
            // Every pair converts into the same list, with its own diagnosis protocol id, so all
            // protocols are saved in one AddRecordsTree call. An empty input writes nothing.
            var metric1 = _measurerProvider.GetHistogram($"renrilio_ecp_AddProtocols_convert_duration");
            {
                var records = new List<RENRILIORecord>();
                foreach (var d in data)
                {
                    await Converter.Convert(d.Item1, true, d.Item2, records, _warningsRepo);
                }
                metric1?.Dispose();

                if (records.Any())
                {
                    using (_measurerProvider.GetHistogram($"renrilio_ecp_AddProtocols_saving_duration"))
                    {
                        await _renriLioWriter.AddRecordsTree(records);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces selected drugs and liquids of one protocol. Drugs are matched by the key kept
        /// in TextValue. When protocolId does not convert, the method returns without doing
        /// anything. The removed ids, and every record that starts at them, go to ReplaceRecords
        /// with status ReplacedPart, and GetProtocol later reads that status to set repeal. New
        /// records copy patient, doctor, clinic and department from the protocol header and share
        /// one creation time.
        /// </summary>
        public async Task ReplaceDrugs(ulong autor, string protocolId, IList<string> oldDrugsKeys, IList<Drug> newDrugs, IList<Drug> newLiquids)
        {
            var oldDrugs = new List<RENRILIOId>();
            var currentTime = DateTime.UtcNow;
            if (newDrugs == null) newDrugs = EmptyDrugList;

            if (newLiquids == null) newLiquids = EmptyDrugList;

            if (Converter.TryConvertId(protocolId, out var guidId))
            {
                var protocolTree = await _renriLioReader.GetRecordsByHeaderId(guidId, false);
                // This counts all level-3010 records before any filtering. It is compared with
                // oldDrugsCount2 further down to detect that every drug of the protocol is being
                // removed.
                var oldDrugsCount = protocolTree.Count(r => r.Level == 3010);

                // When oldDrugsKeys is null, no record is matched for removal, so only the new
                // drugs are added.
                var oldProtocolDrugRecords = oldDrugsKeys != null ? protocolTree.Where(r => r.Level == 3010 && r.TextValue != null && oldDrugsKeys.Contains(r.TextValue)).ToList() : new List<RENRILIORecord>();
                // The matched records are split by EndId: those with EndId 10890069 are the
                // liquids to cancel, and the rest stay in oldProtocolDrugRecords.
                var totalLiquidsForCancel = oldProtocolDrugRecords.Where(r => 10890069 == r.EndId).ToList();
                oldProtocolDrugRecords.RemoveAll(r => 10890069 == r.EndId);
                // First throws when the tree has no header record, that is, no record whose Id
                // equals its HeaderId.
                var defaultRecord = protocolTree.Where(r => r.Id == r.HeaderId).First();

                // This selects level-3010 records whose parent is one of the liquids being
                // cancelled, so drugs grouped under a removed liquid are removed with it. Example:
                // liquid L has key "a", drug D1 has key "b" and parent L, and drug D2 has key "c".
                // With keys ["a","c"], oldDrugs becomes D1, D2 and L.
                var oldDrugsForCheck = protocolTree.Where(r =>
                {
                    if (r.ParentId.HasValue)
                    {
                        if (r.Level == 3010)
                        {
                            return totalLiquidsForCancel.FirstOrDefault(l => l.Id == r.ParentId.Value) != null; // Если среди лекарств есть тотал входящий
                        }
                    }

                    return false;
                }).Select(r => r.Id);

                oldDrugs.AddRange(oldDrugsForCheck);
                oldDrugs.AddRange(oldProtocolDrugRecords.Select(t => t.Id));
                oldDrugs.AddRange(totalLiquidsForCancel.Select(t => t.Id));
                // Distinct drops ids that were found by more than one rule, so oldDrugsCount2
                // counts each removed drug or liquid only once.
                oldDrugs = oldDrugs.Distinct().ToList();

                var oldDrugsCount2 = oldDrugs.Count;
                // Все мы получили дитей этих рецепткив или лекарств
                var oldDrugsReciepts = protocolTree.Where(r => r.StartId.HasValue && oldDrugs.Contains(r.StartId.Value)).Select(r => r.Id).ToList();
                // These child ids are added after oldDrugsCount2 is taken, so they do not take
                // part in the whole-protocol comparison.
                oldDrugs.AddRange(oldDrugsReciepts);

                // This maps a liquid's group number to the id of the new liquid record, so that
                // new drugs in the same group get that liquid as their parent. Liquids are
                // therefore built before drugs. Two new liquids with the same group make
                // Dictionary.Add throw ArgumentException.
                var groupIds = new Dictionary<int, RENRILIOId>();
                var forWrite = new List<RENRILIORecord>();

                foreach (var iqnkey in newLiquids)
                {
                    var liq = Converter.ParseDrug2(iqnkey, defaultRecord.PatientId, defaultRecord.DoctorId, defaultRecord.ClinicId, defaultRecord.DepartmentId, defaultRecord.Id, currentTime);
                    if (iqnkey.group != null)
                    {
                        groupIds.Add(iqnkey.group.Value, liq.Id);
                    }

                    var liqFeatures = Converter.ExtractFacts2(iqnkey, liq);

                    forWrite.Add(liq);
                    forWrite.AddRange(liqFeatures);
                }

                foreach (var drugkey in newDrugs)
                {
                    RENRILIOId? parentId = default;
                    if (drugkey.group != null)
                    {
                        // A drug whose group has no new liquid in this call gets no parent, even
                        // when an older liquid with that group remains in the protocol.
                        if (groupIds.TryGetValue(drugkey.group.Value, out var id))
                        {
                            parentId = id;
                        }
                    }

                    var drug = Converter.ParseDrug2(drugkey, defaultRecord.PatientId, defaultRecord.DoctorId, defaultRecord.ClinicId, defaultRecord.DepartmentId, defaultRecord.Id, currentTime, parentId);
                    var drugFeatures = Converter.ExtractFacts2(drugkey, drug);

                    forWrite.Add(drug);
                    forWrite.AddRange(drugFeatures);
                }

                // Случай когда из протокола заменили все лекарства - просто отменим дерево
                if (oldDrugsCount == oldDrugsCount2)
                {
                    // Example: a tree with 3 level-3010 records where all 3 are removed gives
                    // counts 3 and 3. If nothing at level 3010 is being written, the whole tree is
                    // cancelled instead of replaced. A protocol with no drugs, called with a null
                    // key list and empty new lists, gives 0 and 0 and is also cancelled.
                    if (!forWrite.Any(r => r.Level == 3010))
                    {
                        await _renriLioWriter.CancelRecordsTrees(new List<RENRILIOId> { guidId }, autor);
                        return;
                    }
                }

                await _renriLioWriter.ReplaceRecords(forWrite, oldDrugs, autor, RENRILIODataStatus.ReplacedPart);
            }
        }

        public async Task CancellProtocol(string id, ulong autour)
        {
            // An id that does not convert is ignored without an error.
            if (Converter.TryConvertId(id, out var guidId))
            {
                await _renriLioWriter.CancelRecordsTrees(new List<RENRILIOId> { guidId }, autour);
            }
        }

        /// <summary>
        /// Rebuilds a CheckLog from its stored tree: the header's BSON becomes the CheckLog, and
        /// its level-3010 children become drugs and liquids. Null is returned when the id does not
        /// convert, when there is not exactly one header, or when the header has no BSON.
        /// </summary>
        public async Task<CheckLog> GetProtocol(string id,bool actualOnly=false)
        {

            if (Converter.TryConvertId(id, out var guidId))
            {
                var metric1 = _measurerProvider.GetHistogram($"renrilio_ecp_GetProtocol_reading_duration");
                var protocolTree = await _renriLioReader.GetRecordsByHeaderId(guidId);
                metric1?.Dispose();
                using (_measurerProvider.GetHistogram($"renrilio_ecp_GetProtocol_convert_duration"))
                {
                    // If reading by header id returns nothing, the same header id is tried once
                    // more through a filter query before giving up.
                    if (!protocolTree.Any())
                    {
                        var flt = new Filter();
                        flt.HeadersIds.Add(guidId);
                        protocolTree = await _renriLioReader.GetRecordsByFilter(flt);
                    }

                    var droot = protocolTree.Where(item => item.Id == item.HeaderId).ToList();
                    // With actualOnly, records with status ReplacedPart and records whose
                    // CancellationTime has already passed are left out, so repeal can only be set
                    // when actualOnly is false. Only records whose StartId is the header count, so
                    // nested level-3010 records are not treated as drugs.
                    var drugDatas = actualOnly?protocolTree.Where(item => item.Level == 3010 && item.StartId == item.HeaderId && item.Status != RENRILIODataStatus.ReplacedPart && item.CancellationTime >= DateTime.UtcNow) :
                        protocolTree.Where(item => item.Level == 3010 && item.StartId == item.HeaderId);
                    // Liquids are split off by EndId 10890069, and the remaining records are the
                    // drugs.
                    var liqs = drugDatas.Where(d => d.EndId == 10890069).ToList();
                    drugDatas= drugDatas.Where(d => d.EndId != 10890069).ToList();
                    
                    // Prescription records from anywhere in the tree are matched to a drug or
                    // liquid by ParentId, and their TextValue values become that item's recipes.
                    var receips = protocolTree.Where(d => d.EndId == ConverterConstants.PrescriptionId).ToList();

                    if (droot.Count == 1 && droot[0].BsonValue != null)
                    {
                        var roots = BsonSerializer.Deserialize<CheckLog>(droot[0].BsonValue);

                        var drugs = new List<Drug>();
                        var litguids = new List<Drug>();

                        // Drug or liquid records without BSON are skipped and do not appear in the
                        // result.
                        foreach (var drugR in drugDatas)
                        {
                            if (drugR.BsonValue != null)
                            {
                                var drug = BsonSerializer.Deserialize<Drug>(drugR.BsonValue);

                                // Only drugs get the repeal flag; the liquid loop below does not
                                // check the status.
                                if (drugR.Status == RENRILIODataStatus.ReplacedPart )
                                {
                                    drug.repeal = true;
                                }
                                drugs.Add(drug);

                                var drugReceip = receips.Where(r => r.ParentId == drugR.Id).Select(r => r.TextValue);

                                // When no prescription record points at the drug, the recipes from
                                // its own BSON are left as they are.
                                if (drugReceip.Any())
                                {
                                    drug.recipes = drugReceip.ToList();
                                }
                            }
                        }

                        foreach (var liqR in liqs)
                        {
                            if (liqR.BsonValue != null)
                            {
                                var lq = BsonSerializer.Deserialize<Drug>(liqR.BsonValue);
                                litguids.Add(lq);

                                var drugReceip = receips.Where(r => r.ParentId == liqR.Id).Select(r => r.TextValue);

                                if (drugReceip.Any())
                                {
                                    lq.recipes = drugReceip.ToList();
                                }
                            }
                        }

                        roots.drugs = drugs.ToList();
                        roots.liquids = litguids.ToList();

                        return roots;
                    }
                }
            }

            return null;
        }


        #endregion protocols

        #region patients

        /// <summary>
        /// Builds a patient from the current patient mask and the entities repository. It returns
        /// null unless the mask has records or the repository knows the patient. The
        /// additional-information record supplies clinical fields. The repository supplies identity
        /// fields when useUmkb is set, or when the additional-information record is missing.
        /// Diagnoses, allergies, generated protocols and the gene-passport flag come from mask
        /// records.
        /// </summary>
        public async Task<Patient> GetPatient(ulong patientId, bool useUmkb = true)
        {
            var result = new Patient() { id = patientId.ToString() };
            Patient tmpPatientFomMongo = null;

            var patientExistingRecords = new List<RENRILIORecord>();
            var patientExists = false;
            var forceUmkb = false;

            try
            {
                patientExistingRecords.AddRange(await _renriLioReader.GetPatientMask(patientId, DateTime.UtcNow));
            }
            catch (ObjectDisposedException)
            {
                throw new TarantoolException(TarantoolException.TarantoolDisconnectedMessage);
            }
            

            if (patientExistingRecords.Any())
            {
                patientExists = true;
            }

            var pInfo = patientExistingRecords.FirstOrDefault(r => r.EndId == ConverterConstants.AdditionalInformation);

            // When the additional-information record is missing or has no BSON, forceUmkb makes
            // the repository lookup run even if the caller passed useUmkb false.
            if (pInfo != null && pInfo.BsonValue != null)
            {
                tmpPatientFomMongo = BsonSerializer.Deserialize<Patient>(pInfo.BsonValue);

                result.gestation = tmpPatientFomMongo.gestation;
                result.pregnancy = tmpPatientFomMongo.pregnancy;
                result.growth = tmpPatientFomMongo.growth;
                result.weight = tmpPatientFomMongo.weight;
                result.lactation = tmpPatientFomMongo.lactation;
                result.trimester = tmpPatientFomMongo.trimester;
                result.alcohol = tmpPatientFomMongo.alcohol;
                result.driving = tmpPatientFomMongo.driving;
                result.sex = tmpPatientFomMongo.sex;
            }
            else
            {
                forceUmkb = true;
            }

            if (useUmkb | forceUmkb)
            {
                var umkbsResult = await _repository.GetPatientsAsync(new List<ulong>() { patientId });

                if (umkbsResult.Any())
                {
                    patientExists = true;
                    var umkb = umkbsResult[0];

                    if (umkb.Id.HasValue)

                    {
                        result.id = umkb.Id.Value.ToString();
                    }

                    result.name = umkb.Name;
                    result.patronymic = umkb.Patronymic;
                    result.lastname = umkb.Lastname;
                    result.firstname = umkb.Firstname;
                    result.fio = umkb.FullName;
                    result.snils = umkb.SNILS;

                    result.email = umkb.Email;
                    result.policy_num = umkb.OMC;
                    // The repository's sex value overwrites the one copied from the stored
                    // additional information.
                    result.sex = umkb.Sex;
                    result.birthdate = umkb.Birthdate;
                }
            }
            else
            {
                // Without the repository, the stored patient object replaces result as a whole, id
                // included, and the clinical fields copied above become redundant.
                if (tmpPatientFomMongo != null)
                {
                    result = tmpPatientFomMongo;
                }
            }

            // These three fields are filled from stored data only when they are still null, so
            // repository values take precedence.
            if (tmpPatientFomMongo != null)
            {
                result.snils ??= tmpPatientFomMongo.snils;
                result.main_address ??= tmpPatientFomMongo.main_address;
                result.medcard_num ??= tmpPatientFomMongo.medcard_num;
            }

            // есть ли у пациетна назначения
            var mainDiag = patientExistingRecords.FirstOrDefault(r => r.EndId == ConverterConstants.MainDiagnosisId);

            if (mainDiag != null)
            {
                // The diagnosis tree is read, and only records that start at the diagnosis header,
                // other than the header itself, are deserialized as Concepts. Records without BSON
                // are skipped.
                var diagnosis = (await _renriLioReader.GetRecordsByHeaderId(mainDiag.Id)).ToList().Where(r => r.StartId == mainDiag.Id && r.StartId != r.Id).ToList();

                result.disease = diagnosis.Where(d => d.BsonValue != null).Select(r => BsonSerializer.Deserialize<Concept>(r.BsonValue)).ToList();
            }

            // есть ли у пациетна сопутствующие диагнозы
            var coDiag = patientExistingRecords.FirstOrDefault(r => r.EndId == ConverterConstants.CoDiagnosisId);

            if (coDiag != null)
            {
                var diagnosis = (await _renriLioReader.GetRecordsByHeaderId(coDiag.Id)).ToList();
                // Co-diagnoses use the same rule as the main diagnosis: direct children of the
                // header that carry BSON.
                result.co_disease = diagnosis.Where(r => r.StartId == coDiag.Id && r.Id != r.StartId && r.BsonValue != null).Select(r => BsonSerializer.Deserialize<Concept>(r.BsonValue)).ToList();
            }

            // Аллерги!
            var allergy = patientExistingRecords.FirstOrDefault(r => r.EndId == ConverterConstants.AllergyAnamnesisId);

            if (allergy != null)
            {
                var allergies = (await _renriLioReader.GetRecordsByHeaderId(allergy.Id)).ToList();

                // Allergies keep every record that starts at the header and has BSON, with no
                // check that excludes the header itself.
                result.allergy = allergies.Where(r => r.StartId == allergy.Id && r.BsonValue != null).Select(r => BsonSerializer.Deserialize<Concept>(r.BsonValue)).ToList();
            }
            var genpspvremain = patientExistingRecords.FirstOrDefault(r => r.EndId == ConverterConstants.GenPassportEntity);

            // Сгененрированные протоколы
            var pharms = patientExistingRecords.Where(r => r.EndId == ConverterConstants.Pharm).ToList();

            var actualProtocols = new List<string>();

            // Each generated protocol id is turned into its string form, and ids that do not
            // convert are skipped. The HashSet drops duplicates.
            foreach (var pharmId in pharms)
            {
                if (Converter.TryConvertId(pharmId.Id, out var txid))
                {
                    actualProtocols.Add(txid);
                }
            }

            result.actualProtocols = actualProtocols.ToHashSet();
            result.genpassport_exist = genpspvremain != null;

            return patientExists ? result : null;
        }

        public async Task<Patient> GetPatient(string code, ulong userId)
        {
            // When the code does not resolve, null is returned. Otherwise the patient is always
            // loaded with the repository lookup.
            var patId = await _repository.GetIdByCode(code, userId, GetIdByCodeMode.ByPatient);

            if (patId != null)
            {
                return await GetPatient((ulong)patId, true);
            }

            return null;
        }

        public async Task<MISData> UpsertMIS(MISData data)
        {
            // A null patient is rejected before any repository call, because both the MIS upsert
            // and the tree write need it.
            if (data.Patient == null)
            {
                throw new BadPatinentException("Patient is null!");
            }

            var misData = await _repository.UpsertMIS(new MIS()
            {
                Patient = data.Patient.GetReducedPatient(),
                Doctor = data.GetDoctor(),
                Clinic = data.GetClinic(),
                Department = data.GetDepartment()
            }, data.UserId, data.Lang);

            // SetData copies the repository's result back into data, and the patient id then read
            // from data.Patient decides whether the tree write happens. If the id does not parse
            // as a ulong, the tree write is skipped without an error.
            data.SetData(misData);
            if (ulong.TryParse(data.Patient.id, out var patid))
            {
                using (_measurerProvider.GetHistogram($"renrilio_ecp_UpsertMIS_RENRILIO_Saving"))
                {
                    await UpsertPatient(data.Patient, patid, data.DoctorId, data.ClinicId, data.DepartmentId);
                }
            }

            return data;
        }

        /// <summary>
        /// Resolves each external code that is not null into an internal id, loads the patient, and
        /// fetches the display names of the doctor, clinic and department in one GetNames call.
        /// Codes that do not resolve leave their fields unset.
        /// </summary>
        public async Task<MISData> GetMIS(ulong userId, string patientExternalId, string doctorExternalId, string clinicExternalId, string departmentExternalId, string lang = "ru")
        {
            var result = new MISData()
            {
                Lang = lang,
                DoctorCode = doctorExternalId,
                ClinicCode = clinicExternalId,
                DepartmentCode = departmentExternalId,
                UserId = userId,
            };

            if (patientExternalId != null)
            {
                var patientId = await _repository.GetIdByCode(patientExternalId, userId, GetIdByCodeMode.ByPatient);

                if (patientId.HasValue)
                {
                    // When the code resolves but GetPatient finds no data, a stub carrying the
                    // resolved id is used. miscode is then set again so that it is present in both
                    // cases.
                    result.Patient = await GetPatient(patientId.Value) ?? new Patient()
                    {
                        miscode = patientExternalId,
                        id = patientId.ToString(),
                    };
                    result.Patient.miscode = patientExternalId;
                }
            }

            // The doctor, clinic and department ids go into this list, so names are looked up for
            // those ids.
            var ids = new List<ulong>();

            if (doctorExternalId != null)
            {
                var doctorId = await _repository.GetIdByCode(doctorExternalId, userId, GetIdByCodeMode.ByDoctor);

                if (doctorId.HasValue)
                {
                    ids.Add(doctorId.Value);
                    result.DoctorId = doctorId;
                }
            }

            if (clinicExternalId != null)
            {
                var clinicId = await _repository.GetIdByCode(clinicExternalId, userId, GetIdByCodeMode.ByClinic);

                if (clinicId.HasValue)
                {
                    result.ClinicId = clinicId;
                    ids.Add(clinicId.Value);
                }
            }

            if (departmentExternalId != null)
            {
                var departmentId = await _repository.GetIdByCode(departmentExternalId, userId, GetIdByCodeMode.ByDepartment);

                if (departmentId.HasValue)
                {
                    result.DepartmentId = departmentId;
                    ids.Add(departmentId.Value);
                    // A resolved department overwrites ClinicId, so ClinicName below is looked up
                    // with the department id. Example: with clinic 5 and department 9, both
                    // ClinicName and DepartmentName are read from key 9.
                    result.ClinicId = departmentId; // Обход, т.к в кафку clinicid не идет
                }
            }

            // This is one lookup for all ids collected above, and each name is then taken from the
            // result by id. An id missing from the result leaves its name null.
            var namesResult = await _repository.GetNames(ids);

            if (result.ClinicId != null)
            {
                if (namesResult.TryGetValue(result.ClinicId.Value, out var cn))
                {
                    result.ClinicName = cn;
                }
            }

            if (result.DepartmentId != null)
            {
                if (namesResult.TryGetValue(result.DepartmentId.Value, out var dn))
                {
                    result.DepartmentName = dn;
                }
            }

            if (result.DoctorId != null)
            {
                if (namesResult.TryGetValue(result.DoctorId.Value, out var ds))
                {
                    result.DoctorName = ds;
                }
            }

            return result;
        }

        /// <summary>
        /// The reduced patient goes to the repository, and the returned data is copied back onto
        /// the same instance, which is also the return value. The record tree is updated only when
        /// the repository's result carries an id.
        /// </summary>
        public async Task<Patient> UpsertPatient(Patient patient, ulong userId, ulong doctorId, string doctorName, ulong? clinicId = null, string clinicName = null, ulong? departmentId = null, string departmentName = null, string lang = "ru", bool check = true)
        {
            var p = patient.GetReducedPatient();
            var r = await _repository.UpsertPatient(p, userId, doctorId, doctorName, clinicId, clinicName, departmentId, departmentName, lang, check);
            patient.SetDataFromReduced(r);

            if (p.Id.HasValue)
            {
                await UpsertPatient(patient, p.Id.Value, doctorId, clinicId, departmentId);
            }

            return patient;
        }

        /// <summary>
        /// Writes the patient's converted records into the tree and cancels the stale ones in a
        /// single ReplaceRecords call. If ConvertPatient returns false, nothing is read or written.
        /// The previous additional-information header is always cancelled when present. Birthdate,
        /// weight and height are cancelled only when their value changed. Every record under the
        /// first main-diagnosis header, the allergy header and the co-diagnosis header is
        /// cancelled, so those lists are fully replaced by the new records.
        /// </summary>
        internal async Task UpsertPatient(Patient patient, ulong patientId, ulong? doctorId, ulong? clinicId, ulong? departmentId)
        {
            // The using declaration keeps this histogram open until the method returns, so it
            // times the whole update.
            using var metric = _measurerProvider.GetHistogram($"renrilio_ecp_UpsertPatient");
            {
                var forCancel = new List<RENRILIOId>();
                if (Converter.ConvertPatient(patient, patientId, doctorId, clinicId, departmentId, default, default, default, out var records))
                {
                    var metric1 = _measurerProvider.GetHistogram($"renrilio_ecp_UpsertPatient_GetPatientMask");

                    var patientTree = await _renriLioReader.GetPatientMask(patientId, DateTime.UtcNow, false, false);

                    metric1?.Dispose();
                    var metric2 = _measurerProvider.GetHistogram($"renrilio_ecp_UpsertPatient_ReadedProcessing");

                    var originalRoots = patientTree.Where(r => r.IsHeader);

                    var additionalInformation = originalRoots.FirstOrDefault(r => r.EndId == ConverterConstants.AdditionalInformation);

                    if (additionalInformation != null)
                    {
                        forCancel.Add(additionalInformation.Id);
                    }

                    AddCancellationIfNeed(forCancel, records, patientTree, ConverterConstants.BirthdateId);
                    AddCancellationIfNeed(forCancel, records, patientTree, ConverterConstants.Weight);
                    AddCancellationIfNeed(forCancel, records, patientTree, ConverterConstants.Heigh);

                    var mainDiagnosisHeaders = originalRoots.Where(r => r.EndId == ConverterConstants.MainDiagnosisId).ToList();
                    var coDiagnosis = originalRoots.FirstOrDefault(r => r.EndId == ConverterConstants.CoDiagnosisId);
                    var allergyHeader = originalRoots.FirstOrDefault(r => r.EndId == ConverterConstants.AllergyAnamnesisId);
                    // Generated protocol ids are collected before the write and set on the patient
                    // afterwards, so actualProtocols reflects the tree as it was read.
                    var pharms = patientTree.Where(r => r.EndId == ConverterConstants.Pharm).Select(r => r.Id.Value)
                        .ToHashSet(); // Это нужно для закрытие активных протоколов

                    // Only the first main-diagnosis header has its records cancelled; any further
                    // main-diagnosis headers are left untouched.
                    var mainDiagnosis = mainDiagnosisHeaders.FirstOrDefault();

                    if (mainDiagnosis != null)
                    {
                        var diaDet = patientTree.Where(r => r.HeaderId == mainDiagnosis.Id);
                        forCancel.AddRange(diaDet.Select(h => h.Id));
                    }

                    if (allergyHeader != null)
                    {
                        var allergyDet = patientTree.Where(r => r.HeaderId == allergyHeader.Id);
                        forCancel.AddRange(allergyDet.Select(h => h.Id));
                    }

                    if (coDiagnosis != null)
                    {
                        forCancel.AddRange(patientTree.Where(r => r.HeaderId == coDiagnosis.Id).Select(h => h.Id));
                    }

                    metric2?.Dispose();
                    var metric4 = _measurerProvider.GetHistogram($"renrilio_ecp_UpsertPatient_ReplaceRecords");
                    // When no doctor id is given, the system ECP doctor is recorded as the author
                    // of the replacement.
                    await _renriLioWriter.ReplaceRecords(records, forCancel, doctorId ?? ECPSystemConstants.SystemECPDoctor, RENRILIODataStatus.ReplacedPart);
                    metric4?.Dispose();
                    forCancel.Clear();
                    patient.actualProtocols = pharms;
                }
            }
        }

        /// <summary>
        /// Adds the stored record of the given entity to forCancel only when both the stored and
        /// the new record lists contain that entity and their ValueA differs. Example: stored
        /// weight 70 and new weight 72 cancel the stored record. With new weight 70, nothing is
        /// cancelled, yet the new record is still written by ReplaceRecords. When the new list
        /// lacks the entity, the stored record stays. Only the first match on each side is
        /// compared.
        /// </summary>
        private static void AddCancellationIfNeed(List<RENRILIOId> forCancel, IEnumerable<RENRILIORecord> records, IEnumerable<RENRILIORecord> patientExistingRecords, ulong entity)
        {
            var existEntity = patientExistingRecords.FirstOrDefault(r => r.EndId == entity);
            var newEntity = records.FirstOrDefault(r => r.EndId == entity);

            if (existEntity != null && newEntity != null)
            {
                if (existEntity.ValueA != newEntity.ValueA)
                {
                    forCancel.Add(existEntity.Id);
                }
            }
        }

        public async Task<IEnumerable<PatientBase>> GetPatientsByDoctor(ulong doctorId, bool active = true)
        {
            return await _repository.GetPatientsByDoctor(doctorId, active);
        }

        public async Task AddReciepts(string protocolId, string drugKey, IEnumerable<ModelRecipeBase> reciepts)
        {
            // An unparseable protocol id throws ArgumentException, and a missing drug throws
            // NotFoundException, so recipes are never attached to nothing.
            if (Converter.TryConvertId(protocolId, out var protId))
            {
                var protTree = await _renriLioReader.GetRecordsByHeaderId(protId, false);
                // The first level-3010 record whose key equals drugKey is used, which may be a
                // liquid as well as a drug.
                var drugRecord = protTree.Where(r => r.Level == 3010 && r.TextValue == drugKey).FirstOrDefault();

                if (drugRecord != null)
                {
                    var records = new List<RENRILIORecord>();

                    // Each recipe produces records parented to the drug and tied to the protocol
                    // header, and all of them are attached in one call. An empty recipe list
                    // attaches an empty list.
                    foreach (var reciept in reciepts)
                    {
                        records.AddRange(reciept.GetRecords(drugRecord.Id, protId));
                    }
                    await _renriLioWriter.AttachRecords(records);
                }
                else
                {
                    throw new NotFoundException($"Can't find drug with header protocol id == {protocolId} and key == {drugKey}");
                }
            }
            else
            {
                throw new ArgumentException($"Can't parse protocolId {protocolId} in RENRILIO format!");
            }
        }

        /// <summary>
        /// Возвращает информацию о пациентах по старым патиентам!
        /// Если флаг false, поиск идет в mongodb, так же данные о id установщика протокола
        /// </summary>
        public async Task<IEnumerable<PatientBase>> GetPatientsInfo(IEnumerable<ulong> patientsIds, bool useUmkb = true)
        {
            // The repository is always queried first, because the stored-data branch below copies
            // UserId from these results.
            var pats = await _repository.GetPatientsAsync(patientsIds.ToList());

            if (useUmkb)
            {
                return pats;
            }

            var result = new List<PatientBase>();
            // The mask is read once per patient in sequence. Patients whose additional-information
            // record is missing or has no BSON are left out of the result, so it can be shorter
            // than the input.
            foreach (var patientId in patientsIds)
            {
                var patientExistingRecords = await _renriLioReader.GetPatientMask(patientId, DateTime.UtcNow);
                var pInfo = patientExistingRecords.FirstOrDefault(r => r.EndId == ConverterConstants.AdditionalInformation);

                if (pInfo != null && pInfo.BsonValue != null)
                {
                    var pAdtdata = BsonSerializer.Deserialize<Patient>(pInfo.BsonValue);

                    var x = new PatientBase()
                    {
                        Id = patientId,
                        Birthdate = pAdtdata.birthdate,
                        Email = pAdtdata.email,
                        Firstname = pAdtdata.firstname,
                        Lastname = pAdtdata.lastname,
                        Name = pAdtdata.name,
                        Patronymic = pAdtdata.patronymic
                    };

                    result.Add(x);

                    var beforUmkb = pats.FirstOrDefault(p => p.Id == patientId);

                    if (beforUmkb != null)
                    {
                        x.UserId = beforUmkb.UserId;
                    }
                }
            }
            return result;
        }

        public async Task<ModelMutations> AddMutations(ulong patientId, ModelMutations mutationsWrapper, bool replace = false)
        {
            // A null Mutations dictionary is rejected, because stored mutations are merged into
            // it.
            if (mutationsWrapper.Mutations == null)
            {
                throw new ArgumentException(nameof(mutationsWrapper.Mutations) + " is null!");
            }

            // The stored gene-passport records are read here so that their mutations can be merged
            // and their ids cancelled after the new document is written.
            var bson = await _renriLioReader.GetPatientsData(patientId, ConverterConstants.ECPGenePassport, RENRILIODataStatus.Active, !replace);
            if (bson != null && bson.Any())
            {
                var bsonValue = bson.Where(b => b.BsonValue != null).Select(b => b.BsonValue).ToList();

                if (bsonValue.Any())
                {
                    // Only the first stored BSON document is merged.
                    var bsonV = bsonValue.First();

                    if (bsonV != null)
                    {
                        var mdls = BsonSerializer.Deserialize<ModelMutations>(bsonV);

                        if (mdls.Mutations != null)
                        {
                            foreach (var mutation in mdls.Mutations)
                            {
                                // TryAdd keeps the incoming value when a key is already present,
                                // so the caller's mutations win. Example: incoming {A:x} merged
                                // with stored {A:y, B:z} gives {A:x, B:z}.
                                mutationsWrapper.Mutations.TryAdd(mutation.Key, mutation.Value);
                            }
                        }
                    }
                }
            }
            // The merged document is written before the previously read records are cancelled, so
            // a failed write leaves the old data active.
            await _renriLioWriter.AddPatientsData(patientId, mutationsWrapper.ToBsonDocument(), ConverterConstants.ECPGenePassport);
            await _renriLioWriter.CancelRecords(bson.Select(m => m.Id), ECPSystemConstants.SystemECPDoctor);
            return mutationsWrapper;
        }

        public async Task<ModelMutations> GetMutations(ulong patientId)
        {
            // Returns the first stored gene-passport document that has BSON. Otherwise it returns
            // an empty model whose Id is the second part of the parsed patient id.
            var bson = await _renriLioReader.GetPatientsData(patientId, ConverterConstants.ECPGenePassport, RENRILIODataStatus.Active, true);

            var (_, linedPatientId) = IdConverter.ParseUlongId(patientId);

            if (bson != null && bson.Any())
            {
                var bsonOne = bson.Where(b => b.BsonValue != null).Select(b => b.BsonValue).FirstOrDefault();

                if (bsonOne != null)
                {
                    return BsonSerializer.Deserialize<ModelMutations>(bsonOne);
                }
            }
            return new ModelMutations()
            {
                Id = linedPatientId.ToString()
            };
        }

        public async Task<bool> CheckGenPassport(ulong patientId)
        {
            // Any active gene-passport record counts, whether or not it carries BSON.
            var bson = await _renriLioReader.GetPatientsData(patientId, ConverterConstants.ECPGenePassport, RENRILIODataStatus.Active, false);

            return bson != null && bson.Any();
        }

        public async Task AddCheckLog(CheckLog checkLog, ulong userId)
        {
            // The four code lookups run at the same time. A missing code becomes an already
            // completed null result, so the array always holds four tasks for WhenAll.
            var codesTasks = new Task<ulong?>[4];
            codesTasks[0] = checkLog.patient?.miscode == null ? Task.FromResult<ulong?>(null) : _repository.GetIdByCode(checkLog.patient.miscode, userId, GetIdByCodeMode.ByPatient);
            codesTasks[1] = checkLog.doctor_code == null ? Task.FromResult<ulong?>(null) : _repository.GetIdByCode(checkLog.doctor_code, userId, GetIdByCodeMode.ByDoctor);
            codesTasks[2] = checkLog.clinic_code == null ? Task.FromResult<ulong?>(null) : _repository.GetIdByCode(checkLog.clinic_code, userId, GetIdByCodeMode.ByClinic);
            codesTasks[3] = checkLog.dep_code == null ? Task.FromResult<ulong?>(null) : _repository.GetIdByCode(checkLog.dep_code, userId, GetIdByCodeMode.ByDepartment);

            await Task.WhenAll(codesTasks);

            // A resolved id overwrites the matching id field of the check log. When a lookup finds
            // nothing, the existing id is kept. The patient id is written both to the check log
            // and to its patient object.
            if (codesTasks[0].IsCompletedSuccessfully)
            {
                var v = codesTasks[0].Result;
                if (v != null)
                {
                    checkLog.patientid = codesTasks[0].Result.ToString();

                    if (checkLog.patient != null)
                    {
                        checkLog.patient.id = codesTasks[0].Result.ToString();
                    }
                }
            }
            if (codesTasks[1].IsCompletedSuccessfully)
            {
                var v = codesTasks[1].Result;
                if (v != null)
                {
                    checkLog.doctor_id = codesTasks[1].Result.ToString();
                }
            }
            if (codesTasks[2].IsCompletedSuccessfully)
            {
                var v = codesTasks[2].Result;
                if (v != null)
                {
                    checkLog.clinic_id = codesTasks[2].Result.ToString();
                }
            }
            if (codesTasks[3].IsCompletedSuccessfully)
            {
                var v = codesTasks[3].Result;
                if (v != null)
                {
                    checkLog.dep_id = codesTasks[3].Result.ToString();
                }
            }

            // Every drug and liquid is marked as phantom before saving, and the check log is then
            // saved through AddProtocol without a diagnosis link.
            if (checkLog.drugs != null)
            {
                foreach (var drug in checkLog.drugs)
                {
                    drug.phantom = true;
                }
            }

            if (checkLog.liquids != null)
            {
                foreach (var drug in checkLog.liquids)
                {
                    drug.phantom = true;
                }
            }
            await AddProtocol(checkLog);
        }

        /// <summary>
        /// Like UpsertMIS, but it also rebuilds protocols and returns them in data.Protocols. Those
        /// protocols come from the stored patient tree, read with its BSON.
        /// </summary>
        public async Task<MISData> UpsertMISAndGetFullPatient(MISData data)
        {
            // A null patient is rejected before the MIS upsert, as in UpsertMIS.
            if (data.Patient == null)
            {
                throw new BadPatinentException("Patient is null!");
            }

            var metric1 = _measurerProvider.GetHistogram($"renrilio_ecp_UpsertMISAndGetFullPatient_Modeling");
            var misData = await _repository.UpsertMIS(new MIS()
            {
                Patient = data.Patient.GetReducedPatient(),
                Doctor = data.GetDoctor(),
                Clinic = data.GetClinic(),
                Department = data.GetDepartment()
            }, data.UserId, data.Lang);
            metric1?.Dispose();

            data.SetData(misData);
            // When the patient id parses, the patient tree is updated as in the internal
            // UpsertPatient, with the same cancellation set. Each generated protocol found in the
            // tree read before the write is also rebuilt into data.Protocols. Unlike
            // UpsertPatient, this path does not set actualProtocols.
            if (ulong.TryParse(data.Patient.id, out var patid))
            {
                var forCancel = new List<RENRILIOId>();

                // Подготовим корни для актуализации pat
                if (Converter.ConvertPatient(data.Patient, patid, data.DoctorId, data.ClinicId, data.DepartmentId, default, default, default, out var records))
                {
                    var metric2 = _measurerProvider.GetHistogram($"renrilio_ecp_UpsertMISAndGetFullPatient_GetPatientMask");
                    // Unlike UpsertPatient, this mask read passes true as its last argument.
                    var patientTree = await _renriLioReader.GetPatientMask(patid, DateTime.UtcNow, false, true);
                    metric2?.Dispose();
                    var metric3 = _measurerProvider.GetHistogram($"renrilio_ecp_UpsertMISAndGetFullPatient_ReadedProcessing");

                    var originalRoots = patientTree.Where(r => r.IsHeader).ToList();

                    var additionalInformation = originalRoots.FirstOrDefault(r => r.EndId == ConverterConstants.AdditionalInformation);

                    if (additionalInformation != null)
                    {
                        forCancel.Add(additionalInformation.Id);
                    }

                    AddCancellationIfNeed(forCancel, records, patientTree, ConverterConstants.BirthdateId);
                    AddCancellationIfNeed(forCancel, records, patientTree, ConverterConstants.Weight);
                    AddCancellationIfNeed(forCancel, records, patientTree, ConverterConstants.Heigh);

                    var mainDiagnosisHeaders = originalRoots.Where(r => r.EndId == ConverterConstants.MainDiagnosisId).ToList();
                    var coDiagnosis = originalRoots.FirstOrDefault(r => r.EndId == ConverterConstants.CoDiagnosisId);
                    var allergyHeader = originalRoots.FirstOrDefault(r => r.EndId == ConverterConstants.AllergyAnamnesisId);

                    var mainDiagnosis = mainDiagnosisHeaders.FirstOrDefault();

                    if (mainDiagnosis != null)
                    {
                        var diaDet = patientTree.Where(r => r.HeaderId == mainDiagnosis.Id);
                        forCancel.AddRange(diaDet.Select(h => h.Id));
                    }

                    if (allergyHeader != null)
                    {
                        var allergyDet = patientTree.Where(r => r.HeaderId == allergyHeader.Id);
                        forCancel.AddRange(allergyDet.Select(h => h.Id));
                    }

                    if (coDiagnosis != null)
                    {
                        forCancel.AddRange(patientTree.Where(r => r.HeaderId == coDiagnosis.Id).Select(h => h.Id));
                    }

                    // Each protocol is rebuilt like GetProtocol with actualOnly set: drugs whose
                    // HeaderId is this protocol, that start at the header, are not ReplacedPart
                    // and are not yet past their CancellationTime.
                    foreach (var proto in patientTree.Where(item => item.EndId == ConverterConstants.Pharm).ToList())
                    {
                        var drugsRecords = patientTree.Where(item => item.Level == 3010 && item.StartId == item.HeaderId && item.Status != RENRILIODataStatus.ReplacedPart && item.CancellationTime >= DateTime.UtcNow && item.HeaderId == proto.Id);
                        var liqs = drugsRecords.Where(d => d.EndId == 10890069).ToList();
                        drugsRecords = drugsRecords.Where(d => d.EndId != 10890069).ToList();
                        // Recipes are gathered from the whole stored tree and matched to drugs by
                        // ParentId.
                        var receips = patientTree.Where(d => d.EndId == ConverterConstants.PrescriptionId).ToList();

                        // Protocol records without BSON are skipped, so they are missing from
                        // data.Protocols.
                        if (proto.BsonValue != null)
                        {
                            var roots = BsonSerializer.Deserialize<CheckLog>(proto.BsonValue);

                            var drugs = new List<Drug>();
                            var litguids = new List<Drug>();

                            foreach (var drugR in drugsRecords)
                            {
                                if (drugR.BsonValue != null)
                                {
                                    var drug = BsonSerializer.Deserialize<Drug>(drugR.BsonValue);
                                    if (drugR.Status == RENRILIODataStatus.ReplacedPart)
                                    {
                                        drug.repeal = true;
                                    }
                                    drugs.Add(drug);

                                    var drugReceip = receips.Where(r => r.ParentId == drugR.Id).Select(r => r.TextValue);

                                    if (drugReceip.Any())
                                    {
                                        drug.recipes = drugReceip.ToList();
                                    }
                                }
                            }

                            foreach (var liqR in liqs)
                            {
                                if (liqR.BsonValue != null)
                                {
                                    var lq = BsonSerializer.Deserialize<Drug>(liqR.BsonValue);
                                    litguids.Add(lq);

                                    var drugReceip = receips.Where(r => r.ParentId == liqR.Id).Select(r => r.TextValue);

                                    if (drugReceip.Any())
                                    {
                                        lq.recipes = drugReceip.ToList();
                                    }
                                }
                            }

                            roots.drugs = drugs.ToList();
                            roots.liquids = litguids.ToList();

                            data.Protocols.Add(roots);
                        }
                    }
                    metric3?.Dispose();
                    var metric4 = _measurerProvider.GetHistogram($"renrilio_ecp_UpsertMISAndGetFullPatient_ReplaceRecords");
                    // Protocols were collected before this write, so they reflect the tree as it
                    // was read, not the records written now.
                    await _renriLioWriter.ReplaceRecords(records, forCancel, data.DoctorId ?? ECPSystemConstants.SystemECPDoctor, RENRILIODataStatus.ReplacedPart);
                    metric4?.Dispose();
                    forCancel.Clear();
                }
            }
            return data;
        }

        public async Task<Patient> SearchPatient(SearchPatientArgs args)
        {
            // SNILS is tried first and email is the fallback when SNILS does not resolve. Email
            // alone is used only when no SNILS is given. When neither is given,
            // ArgumentNullException is thrown, and when no id is found, NotFoundException is
            // thrown.
            if (!string.IsNullOrEmpty(args.SNILS))
            {
                var findedSnils = await _repository.GetIdBySNILS(args.SNILS, 119);

                if (findedSnils == null)
                {
                    if (!string.IsNullOrEmpty(args.Email))
                    {
                        findedSnils = await _repository.GetIdByEmail(args.Email, 119);
                    }
                }
                if (findedSnils == null)
                {
                    throw new NotFoundException("Patient Id not found");
                }

                return await GetPatient((ulong)findedSnils, true);
            }
            else if (!string.IsNullOrEmpty(args.Email))
            {
                var findedEmail = await _repository.GetIdByEmail(args.Email, 119);

                if (findedEmail == null)
                {
                    throw new NotFoundException("Patient Id not found");
                }

                return await GetPatient((ulong)findedEmail, true);
            }
            else
            {
                throw new ArgumentNullException("Args null or empty");
            }
        }

        #endregion patients

        /// <summary>
        /// Получаем список протоколов по клинике
        /// </summary>
        /// <param name="clinicId"> для компенсации непопадания в документы clinic </param>
        public async Task<string[]> GetClinicPrescriptionsIds(ulong clinicId, int skip, int limit)
        {
            // This returns one page of generated-protocol record ids for the clinic. Skip and
            // Limit are passed to the filter unchanged, and the Pharm entity id is added to EndIds
            // as a string.
            var flt = new Filter
            {
                Skip = skip,
                Limit = limit
            };
            flt.ClinicIds.Add(clinicId);
            flt.EndIds.Add(ConverterConstants.Pharm.ToString());
            var protocolTrees = await _renriLioReader.GetRecordsByFilter(flt);

            return protocolTrees.Select(r => r.Id.Value).ToArray();
        }

        /// <summary>
        /// Because of the true flag, any call to this method fails to compile. It links the check
        /// log to the active main diagnosis as AddProtocolNew does, converts it, and keeps only the
        /// level-253 records. Those records are re-pointed at the existing protocol record: its
        /// status, times and hierarchy ids are copied, and the protocol itself becomes their
        /// StartId. Afterwards the stored protocol's BsonValue is overwritten with the new header's
        /// BSON.
        /// </summary>
        [Obsolete("Оставил на случай если вдруг понадобится еще", true)]
        public async Task AddWarnings(CheckLog checkLog)
        {
            if (ulong.TryParse(checkLog.patientid, out var patientId))
            {
                Guid? diagnosisProtocolId = default;
                var patientActiveProtocols = await _renriLioReader.GetPatientsRecordsByEntity(patientId, ConverterConstants.MainDiagnosisId, false);

                var patientActiveProtocol = patientActiveProtocols.FirstOrDefault(d => d.Status == RENRILIODataStatus.Active);
                if (patientActiveProtocol != null)
                {
                    if (patientActiveProtocol.Id.TryGetGuid(out var guid))
                    {
                        diagnosisProtocolId = guid;
                    }
                }

                if (Converter.TryConvertId(checkLog.id, out var guidId))
                {
                    var prototypeProtocol = await _renriLioReader.GetRecordById(guidId, false); // Получаем тот самый, старый протокол

                    var newProtocolRecords = new List<RENRILIORecord>();
                    await Converter.Convert(checkLog, true, diagnosisProtocolId, newProtocolRecords, _warningsRepo);
                    var newProtocol = newProtocolRecords.FirstOrDefault(d => d.IsHeader);

                    newProtocolRecords = newProtocolRecords.Where(r => r.Level == 253).ToList();
                    foreach (var detail in newProtocolRecords)
                    {
                        detail.Status = prototypeProtocol.Status;
                        detail.CancellationTime = prototypeProtocol.CancellationTime;
                        detail.CreationTime = prototypeProtocol.CreationTime;
                        detail.HeaderId = prototypeProtocol.HeaderId;
                        detail.ParentId = prototypeProtocol.ParentId;
                        detail.RootId = prototypeProtocol.RootId;
                        detail.StartId = prototypeProtocol.Id;
                    }

                    // When conversion yields no level-253 records, nothing is attached and the
                    // stored BSON is left unchanged.
                    if (newProtocolRecords.Any())
                    {
                        await _renriLioWriter.AttachRecords(newProtocolRecords);

                        var filter = Builders<RENRILIORecord>.Filter.Where(r => r.Id == guidId);

                        var update = Builders<RENRILIORecord>.Update
                        .Set(r => r.BsonValue, newProtocol.BsonValue);

                        // The header's BsonValue is set directly in the Mongo collection, outside
                        // the writer.
                        await _coll.UpdateOneAsync(filter, update);
                    }
                }
                else
                { throw new ArgumentException("Не удалось распарсить id назначения"); }
            }
            else
            {
                throw new ArgumentException($"{nameof(checkLog.patientid)} must be ulong!");
            }
        }
    }
}
