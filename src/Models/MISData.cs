/*
 * Carries the MIS user's context: the ECP patient, the doctor, clinic and department as id, code
 * and name triples, the interface language and the check protocols. SetData fills each triple from
 * an MIS entity bundle through null-conditional access, so a missing part clears all three of its
 * fields. It then pushes the bundle's patient into Patient.
 */
using System.Collections.Generic;
using RENRILIO.CoreLib.Entities.Models;
using RENRILIO.ECPIntegration.Extensions;

namespace RENRILIO.ECPIntegration.Models
{

    /// <summary>
    /// Информация о пользователе системы МИС
    /// </summary>
    public class MISData
    {
        public ECPLib.Common.Patient.Models.Patient Patient { get; set; }

        /// <summary>
        /// Id сотрудника
        /// </summary>
        public ulong UserId { get; set; }
        public ulong? DoctorId { get; set; }
        public string? DoctorCode { get; set; }
        public string? DoctorName { get; set; }

        public ulong? ClinicId { get; set; }
        public string? ClinicCode { get; set; }
        public string? ClinicName { get; set; }

        public ulong? DepartmentId { get; set; }
        public string? DepartmentCode { get; set; }
        public string? DepartmentName { get; set; }

        /// <summary>
        /// Язык интерфейса
        /// </summary>
        public string Lang { get; set; } = "ru";

        public List<ECPLib.Common.Patient.Models.CheckLog> Protocols { get; set; } = new List<ECPLib.Common.Patient.Models.CheckLog>();

        internal void SetData(MIS data)
        {
            // A missing Department sets all three department fields to null, discarding what was
            // there.
            DepartmentCode = data.Department?.ExternalId;
            DepartmentName = data.Department?.Name;
            DepartmentId = data.Department?.Id;

            ClinicCode = data.Clinic?.ExternalId;
            ClinicName = data.Clinic?.Name;
            ClinicId = data.Clinic?.Id;

            DoctorCode = data.Doctor?.ExternalId;
            DoctorName = data.Doctor?.Name;
            DoctorId = data.Doctor?.Id;

            // This step is skipped when Patient is null; no new ECP patient is created from
            // data.Patient.
            Patient?.SetDataFromReduced(data.Patient);
        }
    }
}
