// Stand-in for RENRILIO.CoreLib's entities registry (patients, doctors, clinics, departments and
// the MIS codes they are known by), which the real library keeps behind the UMKB service. This one
// keeps them in memory. Only the members src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RENRILIO.CoreLib.Entities.Models;
using RENRILIO.CoreLib.Utils;
using SM.Measurer;
using UMKBCoreAPI.Interfaces;

namespace RENRILIO.CoreLib.Entities.Models
{
    public class Doctor
    {
        public ulong? Id { get; set; }
        public string? Name { get; set; }
        public string? ExternalId { get; set; }
    }

    public class Clinic
    {
        public ulong? Id { get; set; }
        public string? Name { get; set; }
        public string? ExternalId { get; set; }
    }

    public class Department
    {
        public ulong? Id { get; set; }
        public string? Name { get; set; }
        public string? ExternalId { get; set; }
        public ulong? ClinicId { get; set; }
    }

    public class PatientBase
    {
        public ulong? Id { get; set; }
        /// <summary>
        /// The user that stored the patient.
        /// </summary>
        public ulong UserId { get; set; }
        public string? Name { get; set; }
        public string? Firstname { get; set; }
        public string? Lastname { get; set; }
        public string? Patronymic { get; set; }
        public string? FullName { get; set; }
        public double? Birthdate { get; set; }
        public string? Email { get; set; }
        public string? Sex { get; set; }
        public string? SNILS { get; set; }
        public string? OMC { get; set; }
    }

    public class Patient : PatientBase
    {
        public string? ExternalId { get; set; }
        public double? Growth { get; set; }
        public double? Weight { get; set; }
    }

    /// <summary>
    /// What a MIS user works with: the patient, the doctor, the clinic and the department.
    /// </summary>
    public class MIS
    {
        public Patient? Patient { get; set; }
        public Doctor? Doctor { get; set; }
        public Clinic? Clinic { get; set; }
        public Department? Department { get; set; }
    }
}

namespace RENRILIO.CoreLib.Entities.Exceptions
{
    public class NotFoundException : Exception
    {
        public NotFoundException(string message) : base(message) { }
    }

    public class BadPatinentException : Exception
    {
        public BadPatinentException(string message) : base(message) { }
    }
}

namespace RENRILIO.CoreLib.Entities
{
    public enum GetIdByCodeMode
    {
        ByPatient,
        ByDoctor,
        ByClinic,
        ByDepartment
    }

    public interface IEntitiesRepository
    {
        Task<Patient> UpsertPatient(Patient patient, ulong userId, ulong doctorId, string doctorName,
            ulong? clinicId = null, string? clinicName = null, ulong? departmentId = null,
            string? departmentName = null, string lang = "ru", bool check = true);
        Task<MIS> UpsertMIS(MIS mis, ulong userId, string lang = "ru");
        Task<ulong?> GetIdByCode(string code, ulong userId, GetIdByCodeMode mode);
        Task<Dictionary<ulong, string>> GetNames(IEnumerable<ulong> ids);
        Task<List<PatientBase>> GetPatientsAsync(List<ulong> ids);
        Task<List<PatientBase>> GetPatientsByDoctor(ulong doctorId, bool active = true);
        Task<ulong?> GetIdBySNILS(string snils, ushort lib);
        Task<ulong?> GetIdByEmail(string email, ushort lib);
    }

    /// <summary>
    /// The registry in memory. New ids are GetUlongId(library of the kind, next number); patients
    /// are in library 119.
    /// </summary>
    public class EntitiesRepository : IEntitiesRepository
    {
        private static readonly Dictionary<GetIdByCodeMode, ushort> Libs = new()
        {
            { GetIdByCodeMode.ByPatient, 119 },
            { GetIdByCodeMode.ByDoctor, 120 },
            { GetIdByCodeMode.ByClinic, 121 },
            { GetIdByCodeMode.ByDepartment, 122 }
        };

        private readonly object _lock = new();
        private uint _lastNumber;
        private readonly Dictionary<ulong, Patient> _patients = new();
        private readonly Dictionary<ulong, string?> _names = new();
        private readonly Dictionary<(ulong, GetIdByCodeMode, string), ulong> _codes = new();
        private readonly Dictionary<ulong, HashSet<ulong>> _doctorsPatients = new();

        public EntitiesRepository(IUmkbApiInterface umkb, IMeasurerProvider measurerProvider) { }

        /// <summary>
        /// The entity's id: the given one, else the one its code has for that user, else a new one;
        /// the code is then kept for that user.
        /// </summary>
        private ulong Register(ulong? id, string? code, ulong userId, GetIdByCodeMode mode)
        {
            ulong known = default;
            var result = id ?? (code != null && _codes.TryGetValue((userId, mode, code), out known)
                ? known : IdConverter.GetUlongId(Libs[mode], ++_lastNumber));
            if (code != null)
                _codes[(userId, mode, code)] = result;
            return result;
        }

        private Patient StorePatient(Patient patient, ulong userId, ulong? doctorId)
        {
            patient.Id = Register(patient.Id, patient.ExternalId, userId, GetIdByCodeMode.ByPatient);
            patient.UserId = userId;
            _patients[patient.Id.Value] = patient;
            _names[patient.Id.Value] = patient.Name;
            if (doctorId is ulong doctor)
            {
                if (!_doctorsPatients.TryGetValue(doctor, out var patients))
                    _doctorsPatients[doctor] = patients = new HashSet<ulong>();
                patients.Add(patient.Id.Value);
            }
            return patient;
        }

        public Task<Patient> UpsertPatient(Patient patient, ulong userId, ulong doctorId, string doctorName,
            ulong? clinicId = null, string? clinicName = null, ulong? departmentId = null,
            string? departmentName = null, string lang = "ru", bool check = true)
        {
            lock (_lock)
                return Task.FromResult(StorePatient(patient, userId, doctorId));
        }

        public Task<MIS> UpsertMIS(MIS mis, ulong userId, string lang = "ru")
        {
            lock (_lock)
            {
                if (mis.Doctor != null)
                {
                    mis.Doctor.Id = Register(mis.Doctor.Id, mis.Doctor.ExternalId, userId, GetIdByCodeMode.ByDoctor);
                    _names[mis.Doctor.Id.Value] = mis.Doctor.Name;
                }
                if (mis.Clinic != null)
                {
                    mis.Clinic.Id = Register(mis.Clinic.Id, mis.Clinic.ExternalId, userId, GetIdByCodeMode.ByClinic);
                    _names[mis.Clinic.Id.Value] = mis.Clinic.Name;
                }
                if (mis.Department != null)
                {
                    mis.Department.Id = Register(mis.Department.Id, mis.Department.ExternalId, userId, GetIdByCodeMode.ByDepartment);
                    _names[mis.Department.Id.Value] = mis.Department.Name;
                }
                if (mis.Patient != null)
                    StorePatient(mis.Patient, userId, mis.Doctor?.Id);
                return Task.FromResult(mis);
            }
        }

        public Task<ulong?> GetIdByCode(string code, ulong userId, GetIdByCodeMode mode)
        {
            lock (_lock)
                return Task.FromResult(_codes.TryGetValue((userId, mode, code), out var id) ? id : (ulong?)null);
        }

        public Task<Dictionary<ulong, string>> GetNames(IEnumerable<ulong> ids)
        {
            lock (_lock)
                return Task.FromResult(ids.Distinct().Where(_names.ContainsKey).ToDictionary(id => id, id => _names[id]));
        }

        public Task<List<PatientBase>> GetPatientsAsync(List<ulong> ids)
        {
            lock (_lock)
                return Task.FromResult(ids.Where(_patients.ContainsKey).Select(id => (PatientBase)_patients[id]).ToList());
        }

        public Task<List<PatientBase>> GetPatientsByDoctor(ulong doctorId, bool active = true)
        {
            lock (_lock)
                return Task.FromResult(_doctorsPatients.TryGetValue(doctorId, out var ids)
                    ? ids.Select(id => (PatientBase)_patients[id]).ToList() : new List<PatientBase>());
        }

        private Task<ulong?> FindPatient(Func<Patient, bool> match, ushort lib)
        {
            lock (_lock)
                return Task.FromResult(_patients.Values.FirstOrDefault(p => match(p) && IdConverter.ParseUlongId(p.Id.Value).lib == lib)?.Id);
        }

        public Task<ulong?> GetIdBySNILS(string snils, ushort lib) => FindPatient(p => p.SNILS == snils, lib);

        public Task<ulong?> GetIdByEmail(string email, ushort lib) => FindPatient(p => p.Email == email, lib);
    }
}
