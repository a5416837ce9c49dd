// Saves a check log with two drugs through the repository and reads it back, on the stand-ins of
// stubs/ (the in-memory store and an in-memory UMKB knowledge base with one warning code).
using System;
using ECPLib.Checkup.Models;
using ECPLib.Common.Drugs.Models;
using ECPLib.Common.Patient.Models;
using RENRILIO.ECPIntegration;
using UMKBCoreAPI.Interfaces;
using UMKBCoreAPI.Models.DataBase;

var umkb = new UmkbApi(new[] { new BelEntry { Lib = 14, Id = 7, Code = "dose" } });
var repository = IECPRepository.CreateInstance("localhost:3301", "mongodb://localhost:27017", umkb);

var checkLog = new CheckLog
{
    patientid = "11190119",
    date = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    drugs =
    {
        new Drug { id = "120000026", key = "paracetamol", mnnid = "3450026" },
        new Drug { id = "230000026", key = "ibuprofen", mnnid = "5670026" }
    },
    warnings = new() { new Warning { type = "dose_high", value = 0.8, subjects = new() { new WarningSubject { drugkey = "ibuprofen" } } } }
};
await repository.AddProtocol(checkLog);

// AddProtocol leaves the new protocol's id in the check log.
var saved = await repository.GetProtocol(checkLog.id);
Console.WriteLine($"Protocol {checkLog.id}, patient {saved.patientid}:");
foreach (var drug in saved.drugs)
    Console.WriteLine($"  drug {drug.id}, mnn {drug.mnnid}");
