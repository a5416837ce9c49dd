/*
 * Declares the asynchronous repository contract for ECP work: patient lookup and upsert, MIS data,
 * check protocols with their drugs and recipes, and per-patient mutations. The static
 * CreateInstance builds an implementation by creating the Tarantool/MongoDB reader, writer and
 * measurer provider. It then passes them to ECPRepository along with UMKB-backed entity and
 * warning repositories and a Mongo records collection.
 */
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Entities;
using RENRILIO.CoreLib.Entities.Models;
using RENRILIO.CoreLib.Services;
using RENRILIO.CoreLib.Services.Interfaces;
using RENRILIO.ECPIntegration.Models;
using RENRILIO.ECPIntegration.Models.Mutations;
using RENRILIO.ECPIntegration.Storage;
using ECPLib.Common.Drugs.Models;
using ECPLib.Common.Patient.Models;
using ECPLib.Common.Recipes.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UMKBCoreAPI.Interfaces;
using SM.Measurer;
using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using Patient = ECPLib.Common.Patient.Models.Patient;

namespace RENRILIO.ECPIntegration
{
    /// <summary>
    /// Интерфейс, содержащий общие CRUD-методы для работы с ЕЦП
    /// </summary>
    public interface IECPRepository
    {
        Task<bool> CheckGenPassport(ulong patientId);

        /// <summary>
        /// The wrapper may be null and so may the result; replace defaults to false, so callers
        /// that omit it keep the non-replacing behaviour.
        /// </summary>
        Task<ModelMutations?> AddMutations(ulong patientId, ModelMutations?

            mutationsWrapper, bool replace = false);

        Task<ModelMutations?> GetMutations(ulong patientId);

        Task AddProtocol(CheckLog checkLog);

        Task AddProtocolNew(CheckLog checkLog);

        Task AddProtocols(List<(CheckLog, Guid?)> data);

        Task AddCheckLog(CheckLog checkLog, ulong userId);

        Task AddReciepts(string protocolId, string drugKey, IEnumerable<ModelRecipeBase> reciepts);

        Task CancellProtocol(string id, ulong autour);
        Task<MISData?> GetMIS(ulong userId, string patientExternalId, string doctorExternalId,
            string clinicExternalId, string departmentExternalId, string lang = "ru");

        Task<Patient?> GetPatient(string code, ulong userId);

        /// <summary>
        /// Overload keyed by numeric patient id instead of code and user; useUmkb defaults to true,
        /// so callers pass false only to opt out.
        /// </summary>
        Task<Patient?> GetPatient(ulong patientId, bool useUmkb = true);

        Task<IEnumerable<PatientBase>> GetPatientsByDoctor(ulong doctorId, bool active = true);

        Task<IEnumerable<PatientBase>> GetPatientsInfo(IEnumerable<ulong> patientsIds, bool useUmkb = true);

        Task<CheckLog?> GetProtocol(string id, bool actualOnly = false);

        Task ReplaceDrugs(ulong autor, string protocolId, IList<string> oldDrugsKeys, IList<Drug> newDrugs, IList<Drug> newLiquids);

        Task<MISData> UpsertMIS(MISData data);

        Task<MISData> UpsertMISAndGetFullPatient(MISData data);

        /// <summary>
        /// Only patient, userId, doctorId and doctorName are required; clinic and department come
        /// as optional id/name pairs, lang defaults to "ru" as in GetMIS, and check defaults to
        /// true.
        /// </summary>
        Task<Patient?> UpsertPatient(Patient patient, ulong userId, ulong doctorId,
            string doctorName, ulong? clinicId = null, string? clinicName = null,
            ulong? departmentId = null, string? departmentName = null, string lang = "ru", bool check = true);

        Task<Patient?> SearchPatient(SearchPatientArgs args);

        /// <summary>
        /// Marked Obsolete, so each call site compiles with a warning; AddWarnings below is marked
        /// the same way.
        /// </summary>
        [Obsolete]
        Task<string[]> GetClinicPrescriptionsIds(ulong clinicId, int skip, int limit);

        [Obsolete]
        Task AddWarnings(CheckLog checkLog);


        /// <summary>
        /// Фабричный метод для создания экземпляра репозитория
        /// </summary>
        /// <param name="tarantoolConnectionString">Строка подключния к тарантулу</param>
        /// <param name="mongoDbConnectionString">Строка подключения к монге</param>
        /// <param name="umkb">Интерфейс УМКБ</param>
        /// <param name="useMetrics">Пишем ли действия RENRILIO в коллекцию логов</param>
        public static IECPRepository CreateInstance(
            string tarantoolConnectionString, string mongoDbConnectionString,
            IUmkbApiInterface umkb, bool useMetrics = false, ILoggerFactory? loggerFactory = null)
        {
            // useMetrics and loggerFactory pass through unchanged, and the one measurerProvider
            // returned is shared by EntitiesRepository and ECPRepository below.
            var (renrilioReader, renrilioWriter, measurerProvider) = RENRILIOFactory.Create(
                tarantoolConnectionString, mongoDbConnectionString, useMetrics, loggerFactory);
            // A separate MongoClient opens the "Records" collection in the "RENRILIO" database on
            // the same MongoDB connection string; the database and collection names are fixed and
            // not configurable.
            var records = new MongoClient(mongoDbConnectionString)
                .GetDatabase("RENRILIO")
                .GetCollection<RENRILIORecord>("Records");
            // The same umkb instance feeds both EntitiesRepository and WarningsRepo; arguments are
            // positional, so their order must match the ECPRepository constructor.
            return new ECPRepository(
                renrilioReader, renrilioWriter, new EntitiesRepository(umkb, measurerProvider),
                measurerProvider, new WarningsRepo(umkb), records
            );
        }
    }
}
