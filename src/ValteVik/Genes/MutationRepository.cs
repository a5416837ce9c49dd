/*
 * Stores and reads gene mutation sets through the injected IECPRepository, keyed by a ulong that
 * GetUlongId builds from the Genes storage unit and a numeric patient or set id. Write methods
 * parse the model's string Id as a uint and then call AddMutations. InsertReplaceAsync passes true
 * as the last AddMutations argument, and the other two inserts pass false. Repository exceptions
 * are caught in every method and reported to the caller as a returned Exception or an Alert with
 * code 400, 500 or the Ok state.
 */
using RENRILIO.ECPIntegration;
using RENRILIO.ECPIntegration.Models.Mutations;
using ValteVik.Models.Enums;
using System;
using System.Threading.Tasks;
using UMKBCoreAPI.Models.Api.Responses;
using static RENRILIO.CoreLib.Utils.IdConverter;

namespace ValteVik.Genes
{
    public  class MutationRepository 
    {
        private readonly IECPRepository _repository;
        public MutationRepository(IECPRepository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// Returns null on success and the caught exception on failure, so callers must check the
        /// result instead of wrapping the call in try/catch.
        /// </summary>
        public async Task<Exception> InsertUpdateAsync(RENRILIO.ECPIntegration.Models.Mutations.ModelMutations mSet)
        {
            uint mId;
            // Rejects a null set, a null or empty Mutations list, or an Id that is not a uint; for
            // example "-5", "abc" and "4294967296" all fail to parse.
            if (mSet == null || mSet.Mutations == null || mSet.Mutations.Count == 0 || mSet.Id == null || !uint.TryParse(mSet.Id, out mId))
                return new Exception("PostgreSQL InsertUpdate: Args not correct");
                
            try
            {
                var ulongId = GetUlongId((ushort)StorageUnitSIS.Genes, mId);
                await _repository.AddMutations(ulongId, mSet, false);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
        public async Task<ModelGetMutations> InsertUpdateReturnResultAsync(RENRILIO.ECPIntegration.Models.Mutations.ModelMutations mSet)
        {
            uint mId;
            // The checks match InsertUpdateAsync, but failures come back as a 400 Alert. On
            // success the model returned by AddMutations is passed back with code 200.
            if (mSet == null || mSet.Mutations == null || mSet.Mutations.Count == 0 || mSet.Id == null || !uint.TryParse(mSet.Id, out mId))
                return new ModelGetMutations
                {
                    Alert = new Alert { Code = "400", Level = "error", Message = "PostgreSQL InsertUpdateReturnResult: Args not correct" }
                };
            try
            {
                var ulongId = GetUlongId((ushort)StorageUnitSIS.Genes, mId);
                var mutationsSet = await _repository.AddMutations(ulongId, mSet, false);
                return new ModelGetMutations
                {
                    Alert = new Alert { Code = "200" },
                    ModelMutations = mutationsSet
                };
            }
            catch (Exception ex)
            {
                return new ModelGetMutations
                {
                    Alert = new Alert { Code = "500", Level = "error", Message = ex.Message }
                };
            }
        }
        public async Task<ModelGetMutations> SelectAsync(long uid)
        {
            if (uid < 1)
            {
                var result = new ModelGetMutations();
                result.Alert = new Alert { Code = "400", Level = "error", Message = "PostgreSQL Select: PatientId is not correct" };
                return result;
            }

            // The preset Id only reaches the caller when the repository call throws, because on
            // success ModelMutations is replaced by the repository's result.
            var mutationsSet = new ModelGetMutations
            {
                Alert = new Alert(),
                ModelMutations = new RENRILIO.ECPIntegration.Models.Mutations.ModelMutations { Id = uid.ToString() }
            };
            try
            {
                var ulongId = GetUlongId((ushort)StorageUnitSIS.Genes,(uint)uid);
                var mutations = await _repository.GetMutations(ulongId);
                mutationsSet.ModelMutations = mutations;
                mutationsSet.Alert.Ok();
            }
            catch (Exception ex)
            {
                // The Alert instance created above is still attached, so the error state is set on
                // the object being returned.
                mutationsSet.Alert.InternalError(ex.Message);
            }
            return mutationsSet;
        }
        public async Task<Alert> InsertReplaceAsync(RENRILIO.ECPIntegration.Models.Mutations.ModelMutations mSet)
        {
            try
            {
                uint mId;
                // Unlike the two insert methods above, a null or empty Mutations list passes this
                // check; only the set and its Id are validated.
                if (mSet != null && !string.IsNullOrEmpty(mSet.Id) && uint.TryParse(mSet.Id, out mId))
                {
                    var ulongId = GetUlongId((ushort)StorageUnitSIS.Genes, mId);
                    await _repository.AddMutations(ulongId, mSet, true);
                    return new Alert { Code = "200" };
                }
                return new Alert { Code = "400", Level = "error", Message = "PostgreSQL InsertReplace: Args not correct" };

            }
            catch (Exception ex)
            {
                return new Alert { Code = "500", Level = "error", Message = "PostgreSQL UpSert: " + ex.Message };
            }
        }

        public async Task<RENRILIO.ECPIntegration.Models.Mutations.ModelCheckGenPassport> CheckGenPassportAsync(ulong patientId, bool WithLib = false)
        {
            var result = new RENRILIO.ECPIntegration.Models.Mutations.ModelCheckGenPassport();
            try
            {
                if (WithLib)
                {
                    // With WithLib the last four decimal digits are dropped, so 1234560007 becomes
                    // 123456; any value below 10000 becomes 0 and is then rejected below.
                    patientId = patientId / 10000;

                }
                // Only zero can fail here, since patientId is unsigned, and this rejection is
                // reported with code 500 rather than 400.
                if (patientId < 1)
                {
                    result.Alert = new Alert { Code = "500", Level = "error", Message = "PostgreSQL CheckGenPassport:  PatientId is not correct" };
                    return result;
                }

                // The patient id goes through the same Genes-unit key conversion as the mutation
                // calls, so passport checks look up the same keys those calls store under.
                result.Result = await _repository.CheckGenPassport(GetUlongId((ushort)StorageUnitSIS.Genes, (uint)patientId));
                result.Alert = new Alert();
                result.Alert.Ok();
            }
            catch (Exception ex)
            {
                result.Alert = new Alert { Code = "500", Level = "error", Message = "PostgreSQL Select" + ex.Message };
            }
            return result;
        }

    }
}
