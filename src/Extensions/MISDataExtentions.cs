/*
 * Converts between the flat MISData fields and the Doctor, Clinic and Department entity models.
 * Each Get method builds an entity from a code, a name and an optional id. Each SetIdFrom method
 * copies the entity's Id back, so a caller can build an entity, have its id resolved, then write
 * the id into MISData. Names fall back to the external code when missing.
 */
using RENRILIO.CoreLib.Entities.Models;
using RENRILIO.ECPIntegration.Models;

namespace RENRILIO.ECPIntegration.Extensions
{

    internal static class MISDataExtentions
    {
        public static Doctor GetDoctor(this MISData data)
        {
            // Name falls back to DoctorCode. Unlike clinic and department, it stays null when both
            // are null.
            var doctor = new Doctor()
            {
                Name = data.DoctorName ?? data.DoctorCode,
                ExternalId = data.DoctorCode
            };
            if (data.DoctorId != null)
                doctor.Id = data.DoctorId.Value;
            return doctor;
        }

        public static void SetIdFromDoctor(this MISData data, Doctor doctor)
        {
            data.DoctorId = doctor.Id;
        }

        public static Clinic GetClinic(this MISData data)
        {
            var clinic = new Clinic()
            {
                ExternalId = data.ClinicCode,
            };
            clinic.Name = data.ClinicName ?? data.ClinicCode ?? string.Empty;
            if (data.ClinicId != null)
                clinic.Id = data.ClinicId.Value;
            return clinic;
        }

        public static void SetIdFromClinic(this MISData data, Clinic? clinic)
        {
            data.ClinicId = clinic.Id;
        }

        public static void SetIdFromDepartment(this MISData data, Department? department)
        {
            data.DepartmentId = department.Id;
        }
        public static Department? GetDepartment(this MISData data)
        {
            var department = new Department()
            {
                ExternalId = data.DepartmentCode,
            };
            department.Name = data.DepartmentName ?? data.DepartmentCode ?? string.Empty;
            if (data.DepartmentId != null)
                department.Id = data.DepartmentId.Value;
            // ClinicId is read from data at call time, so SetIdFromClinic must run first for a
            // newly resolved clinic id to reach the department.
            if (data.ClinicId != null)
                department.ClinicId = data.ClinicId.Value;
            // With neither a code nor an id there is nothing to match on, so null is returned
            // instead of an empty department.
            if (department.ExternalId == null && department.Id == null)
                department = null;
            return department;
        }
    }
}
