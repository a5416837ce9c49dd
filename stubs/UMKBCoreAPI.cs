// Stand-in for UMKBCoreAPI, the client of the medical knowledge base service, which no registry
// serves: a knowledge base in memory, made from a list of entries (library, id, code).
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UMKBCoreAPI.Models.Api.Requests.Umkb;
using UMKBCoreAPI.Models.Api.Responses;
using UMKBCoreAPI.Models.DataBase;

namespace UMKBCoreAPI.Models.DataBase
{
    public class BelEntry
    {
        public ushort Lib { get; set; }
        public uint Id { get; set; }
        public string? Code { get; set; }
    }
}

namespace UMKBCoreAPI.Models.Api.Requests.Umkb
{
    /// <summary>
    /// Entries of library Lib whose fields hold one of the given values, for every field named.
    /// </summary>
    public class RequestGetBelWhere
    {
        public ushort Lib { get; set; }
        public Dictionary<string, HashSet<string>> Filtrs { get; set; } = new();
    }
}

namespace UMKBCoreAPI.Models.Api.Responses
{
    public class Alert
    {
        public string? Code { get; set; }
        public string? Level { get; set; }
        public bool Sticky { get; set; }
        public string? Message { get; set; }
        public string? Title { get; set; }

        public void Ok()
        {
            Code = "200";
            Level = "success";
        }

        public void InternalError(string message)
        {
            Code = "500";
            Level = "error";
            Message = message;
        }
    }

    public class ResponseGetBelWhere
    {
        public Alert Alert { get; set; } = new();
        public List<BelEntry> Result { get; set; } = new();
    }
}

namespace UMKBCoreAPI.Interfaces
{
    public interface IUmkbApiInterface
    {
        UmkbAsync UmkbAsync { get; }
    }

    public class UmkbApi : IUmkbApiInterface
    {
        public UmkbApi(IEnumerable<BelEntry> entries)
        {
            UmkbAsync = new UmkbAsync(entries.ToList());
        }

        public UmkbAsync UmkbAsync { get; }
    }

    public class UmkbAsync
    {
        private readonly List<BelEntry> _entries;

        public UmkbAsync(List<BelEntry> entries)
        {
            _entries = entries;
        }

        /// <summary>
        /// Only the "code" field can be filtered on; a filter on any other field matches nothing.
        /// </summary>
        public Task<ResponseGetBelWhere> GetBelWhere(RequestGetBelWhere request)
        {
            var response = new ResponseGetBelWhere
            {
                Result = _entries.Where(e => e.Lib == request.Lib
                    && request.Filtrs.All(f => f.Key == "code" && f.Value.Contains(e.Code))).ToList()
            };
            response.Alert.Ok();
            return Task.FromResult(response);
        }
    }
}
