// Stand-in for RENRILIO.CoreLib's electronic medical card store (IEMCReader, IEMCWriter, Filter,
// RENRILIOFactory), which in the real library sits on Tarantool and MongoDB. This one keeps the
// records in memory, one store per Tarantool connection string in the process.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Models;
using RENRILIO.CoreLib.Services.Interfaces;
using SM.Measurer;

namespace RENRILIO.CoreLib.Services.Interfaces
{
    /// <summary>
    /// Reads of the store; withBson false gives the copies without their BSON.
    /// </summary>
    public interface IEMCReader
    {
        Task<List<RENRILIORecord>> GetRecordsByHeaderId(RENRILIOId headerId, bool withBson = true);
        Task<List<RENRILIORecord>> GetRecordsByFilter(Filter filter, bool withBson = true);
        Task<List<RENRILIORecord>> GetPatientMask(ulong patientId, DateTime at, bool headersOnly = true, bool withBson = true);
        Task<List<RENRILIORecord>> GetPatientsRecordsByEntity(ulong patientId, ulong endId, bool withBson = true);
        Task<List<RENRILIORecord>> GetPatientsData(ulong patientId, ulong endId, RENRILIODataStatus status, bool withBson = true);
        Task<RENRILIORecord?> GetRecordById(RENRILIOId id, bool withBson = true);
    }

    public interface IEMCWriter
    {
        Task AddRecordsTree(IEnumerable<RENRILIORecord> records);
        Task AttachRecords(IEnumerable<RENRILIORecord> records);
        Task AddPatientsData(ulong patientId, BsonDocument bsonValue, ulong endId);
        Task ReplaceRecords(IEnumerable<RENRILIORecord> records, IEnumerable<RENRILIOId> oldIds, ulong author, RENRILIODataStatus status);
        Task CancelRecords(IEnumerable<RENRILIOId> ids, ulong author);
        Task CancelRecordsTrees(IEnumerable<RENRILIOId> headerIds, ulong author);
    }
}

namespace RENRILIO.CoreLib.Models
{
    /// <summary>
    /// Records matching every non-empty list, then Skip and Limit (0 means no limit).
    /// </summary>
    public class Filter
    {
        public List<RENRILIOId> HeadersIds { get; } = new();
        public List<ulong> ClinicIds { get; } = new();
        public List<string> EndIds { get; } = new();
        public int Skip { get; set; }
        public int Limit { get; set; }
    }
}

namespace RENRILIO.CoreLib.Exceptions
{
    public class TarantoolException : Exception
    {
        public const string TarantoolDisconnectedMessage = "Tarantool connection is closed.";

        public TarantoolException(string message) : base(message) { }
    }
}

namespace RENRILIO.CoreLib.Services
{
    /// <summary>
    /// The record store in memory; reads return copies in stored order.
    /// </summary>
    public class MemoryEMCStore : IEMCReader, IEMCWriter
    {
        private readonly List<RENRILIORecord> _records = new();

        private Task<List<RENRILIORecord>> Read(Func<RENRILIORecord, bool> match, bool withBson)
        {
            lock (_records)
                return Task.FromResult(_records.Where(match).Select(r => r.Copy(withBson)).ToList());
        }

        /// <summary>
        /// The matching records still in force get that status and are cancelled now, then the new
        /// ones are stored.
        /// </summary>
        private Task Change(Func<RENRILIORecord, bool> match, RENRILIODataStatus status, IEnumerable<RENRILIORecord> added)
        {
            var now = DateTime.UtcNow;
            lock (_records)
            {
                foreach (var record in _records.Where(r => match(r) && !(r.CancellationTime <= now)))
                {
                    record.Status = status;
                    record.CancellationTime = now;
                }
                _records.AddRange(added.Select(r => r.Copy(true)));
            }
            return Task.CompletedTask;
        }

        public Task<List<RENRILIORecord>> GetRecordsByHeaderId(RENRILIOId headerId, bool withBson = true)
            => Read(r => r.HeaderId == headerId, withBson);

        public async Task<List<RENRILIORecord>> GetRecordsByFilter(Filter filter, bool withBson = true)
        {
            var found = await Read(r => (filter.HeadersIds.Count == 0 || filter.HeadersIds.Contains(r.HeaderId))
                && (filter.ClinicIds.Count == 0 || (r.ClinicId is ulong c && filter.ClinicIds.Contains(c)))
                && (filter.EndIds.Count == 0 || (r.EndId is RENRILIOId e && filter.EndIds.Contains(e.Value))), withBson);
            var page = found.Skip(filter.Skip);
            return (filter.Limit > 0 ? page.Take(filter.Limit) : page).ToList();
        }

        public Task<List<RENRILIORecord>> GetPatientMask(ulong patientId, DateTime at, bool headersOnly = true, bool withBson = true)
            => Read(r => r.PatientId == patientId && r.CreationTime <= at && (r.CancellationTime == null || r.CancellationTime > at)
                && (!headersOnly || r.IsHeader), withBson);

        public Task<List<RENRILIORecord>> GetPatientsRecordsByEntity(ulong patientId, ulong endId, bool withBson = true)
            => Read(r => r.PatientId == patientId && r.EndId == endId, withBson);

        public Task<List<RENRILIORecord>> GetPatientsData(ulong patientId, ulong endId, RENRILIODataStatus status, bool withBson = true)
            => Read(r => r.PatientId == patientId && r.EndId == endId && r.Status == status, withBson);

        public async Task<RENRILIORecord?> GetRecordById(RENRILIOId id, bool withBson = true)
            => (await Read(r => r.Id == id, withBson)).FirstOrDefault();

        public Task AddRecordsTree(IEnumerable<RENRILIORecord> records) => Change(_ => false, default, records);

        public Task AttachRecords(IEnumerable<RENRILIORecord> records) => AddRecordsTree(records);

        public Task AddPatientsData(ulong patientId, BsonDocument bsonValue, ulong endId)
            => AddRecordsTree(new[] { new RENRILIORecord(bsonValue, null) { PatientId = patientId, EndId = endId } });

        public Task ReplaceRecords(IEnumerable<RENRILIORecord> records, IEnumerable<RENRILIOId> oldIds, ulong author, RENRILIODataStatus status)
        {
            var ids = oldIds.ToHashSet();
            return Change(r => ids.Contains(r.Id), status, records);
        }

        public Task CancelRecords(IEnumerable<RENRILIOId> ids, ulong author)
        {
            var set = ids.ToHashSet();
            return Change(r => set.Contains(r.Id), RENRILIODataStatus.Canceled, Array.Empty<RENRILIORecord>());
        }

        public Task CancelRecordsTrees(IEnumerable<RENRILIOId> headerIds, ulong author)
        {
            var set = headerIds.ToHashSet();
            return Change(r => set.Contains(r.HeaderId), RENRILIODataStatus.Canceled, Array.Empty<RENRILIORecord>());
        }
    }

    public static class RENRILIOFactory
    {
        private static readonly ConcurrentDictionary<string, MemoryEMCStore> Stores = new();

        /// <summary>
        /// The store of that Tarantool connection string, as reader and writer, and a measurer
        /// provider that measures only when useMetrics is set.
        /// </summary>
        public static (IEMCReader, IEMCWriter, IMeasurerProvider) Create(string tarantoolConnectionString,
            string mongoDbConnectionString, bool useMetrics, ILoggerFactory? loggerFactory = null)
        {
            var store = Stores.GetOrAdd(tarantoolConnectionString, _ => new MemoryEMCStore());
            return (store, store, new MeasurerProvider(useMetrics));
        }
    }
}
