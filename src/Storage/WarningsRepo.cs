using UMKBCoreAPI.Interfaces;
using UMKBCoreAPI.Models.Api.Requests.Umkb;
using UMKBCoreAPI.Models.DataBase;

using CL = RENRILIO.CoreLib.Utils;
using IdCon = RENRILIO.CoreLib.Utils.IdConverter;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RENRILIO.ECPIntegration.Storage
{
    /// <summary>
    /// Caches warning ids looked up by code and remembers codes that had no match, so repeated
    /// lookups skip the remote call; both maps are wiped hourly by a background thread, which
    /// stops when the repository is disposed.
    /// </summary>
    public class WarningsRepo : IDisposable
    {

        private readonly IUmkbApiInterface _umkbAsync;
        private readonly Thread _clearingThread;
        private readonly CancellationTokenSource _stopClearing = new();

        public WarningsRepo(IUmkbApiInterface umkbAsync)
        {
            _umkbAsync = umkbAsync;
            // The thread runs until Dispose as a background thread, so it does not keep the
            // process alive.
            _clearingThread = new Thread(Clearing) { IsBackground = true };
            _clearingThread.Start();
        }

        private readonly ConcurrentDictionary<string, ulong> cache = new();
        /// <summary>
        /// Codes the service answered for without a match; the bool value is never read, only the
        /// key matters.
        /// </summary>
        internal readonly ConcurrentDictionary<string, bool> failedCodes = new();

        /// <summary>
        /// Returns the cached id, null for a code known to be missing, or queries the service;
        /// throws when the service answers with a non-200 alert code.
        /// </summary>
        public async Task<ulong?> Get(string code)
        {
            if (cache.TryGetValue(code, out ulong id))
                return id;
            if (failedCodes.ContainsKey(code))
                return null;
            var requestModel = new RequestGetBelWhere()
            {
                Filtrs = new()
                {
                    {"code",new HashSet<string>(){code } }
                },
                Lib = 14
            };
            var response = await _umkbAsync.UmkbAsync.GetBelWhere(requestModel);
            // A non-200 alert is thrown rather than cached, so a transient failure is retried on
            // the next call.
            if (response.Alert.Code == "200")
            {
                if (response.Result != null && response.Result.Count > 0)
                {
                    // The filter may return several entries, so only an exact code match is
                    // accepted.
                    var single = response.Result.FirstOrDefault(r => r.Code == code);
                    if (single != null)
                    {
                        // The id combines the library and entry id from the response into one
                        // ulong.
                        id = CL.IdConverter.GetUlongId(single.Lib, single.Id);
                        cache.TryAdd(code, id);
                        return id;
                    }
                    else
                        failedCodes.TryAdd(code, false);
                }
                else
                    failedCodes.TryAdd(code, false);
            }
            else
                throw new Exception("Не удалось получить id предупреждения (warning-а) по его коду. Ошибка: " + response.Alert.Message);
            return null;
        }

        private void Clearing()
        {
            while (!_stopClearing.IsCancellationRequested)
            {
                // Failed codes are cleared together with hits so a code added to the service later
                // is found within an hour.
                failedCodes.Clear();
                cache.Clear();
                _stopClearing.Token.WaitHandle.WaitOne(3600000);//1 hour

            }
        }

        public void Dispose() => _stopClearing.Cancel();
    }
}
