/*
 * Maps between the ECP patient model and the core Patient entity, and merges two ECP patient
 * models. GetReducedPatient copies identity and contact fields out, and SetDataFromReduced writes
 * the entity's fields back. The two FromFullPatient methods copy the remaining support fields from
 * another ECP patient and fill snils only when the target has none. IsEmpty checks whether every
 * listed text field is null or empty.
 */
using RENRILIO.CoreLib.Entities.Models;

namespace RENRILIO.ECPIntegration.Extensions
{
    internal static class PatientExtensions
    {
        public static Patient GetReducedPatient(this ECPLib.Common.Patient.Models.Patient data)
        {
            // Name falls back to miscode when empty. Growth, Weight and ExternalId are copied out
            // here, but SetDataFromReduced does not copy them back.
            var patient = new Patient()
            {
                Birthdate = data.birthdate,
                Email = data.email,
                ExternalId = data.miscode,
                Firstname = data.firstname,
                FullName = data.fio,
                Growth = data.growth,
                Lastname = data.lastname,
                Name = string.IsNullOrEmpty(data.name) ? data.miscode : data.name,
                Patronymic = data.patronymic,
                Sex = data.sex,
                SNILS = data.snils,
                Weight = data.weight,
                OMC = data.policy_num
            };
            // A non-numeric id leaves the entity's Id unset rather than failing.
            if (ulong.TryParse(data.id, out var id))
                patient.Id = id;
            return patient;
        }

        public static void SetDataFromReduced(this ECPLib.Common.Patient.Models.Patient th, Patient? patient)
        {
            // A null entity Id keeps the existing ECP id. Every other field below is overwritten,
            // even with null.
            if (patient.Id != null)
                th.id = patient.Id.ToString();
            th.birthdate = patient.Birthdate;
            th.email = patient.Email;
            th.firstname = patient.Firstname;
            th.lastname = patient.Lastname;
            // Name may hold the miscode fallback from GetReducedPatient, and it then lands in
            // th.name.
            th.name = patient.Name;
            th.fio = patient.FullName;
            th.patronymic = patient.Patronymic;
            th.sex = patient.Sex;
            th.snils = patient.SNILS;
            th.policy_num = patient.OMC;
        }

        /// <summary>
        /// Copies the fields that SetDataFromReduced leaves alone, plus policy_num. Calling this
        /// after SetDataFromReduced therefore lets the source patient's policy number win.
        /// </summary>
        public static void SetSupportDataFromFullPatient(this ECPLib.Common.Patient.Models.Patient th, ECPLib.Common.Patient.Models.Patient patient)
        {
            th.alcohol = patient.alcohol;
            th.driving = patient.driving;
            th.key = patient.key;
            th.labparams = patient.labparams;
            th.lactation = patient.lactation;
            th.main_address = patient.main_address;
            th.medcard_num = patient.medcard_num;
            th.miscode = patient.miscode;
            th.misid = patient.misid;
            th.passport = patient.passport;
            th.pregnancy = patient.pregnancy;
            th.policy_num = patient.policy_num;
            th.trimester = patient.trimester;
            th.undefined = patient.undefined;
            th.keyid = patient.keyid;
            th.addresses = patient.addresses;
            th.categories = patient.categories;
            // snils is only filled in, never replaced, so a value already on th is kept.
            if (string.IsNullOrEmpty(th.snils))
                th.snils = patient.snils;
        }

        /// <summary>
        /// Makes the same assignments as SetSupportDataFromFullPatient, field for field.
        /// </summary>
        public static void SetFullDataFromFullPatient(this ECPLib.Common.Patient.Models.Patient th, ECPLib.Common.Patient.Models.Patient patient)
        {
            th.alcohol = patient.alcohol;
            th.driving = patient.driving;
            th.key = patient.key;
            th.labparams = patient.labparams;
            th.lactation = patient.lactation;
            th.main_address = patient.main_address;
            th.medcard_num = patient.medcard_num;
            th.miscode = patient.miscode;
            th.misid = patient.misid;
            th.passport = patient.passport;
            th.pregnancy = patient.pregnancy;
            th.policy_num = patient.policy_num;
            th.trimester = patient.trimester;
            th.undefined = patient.undefined;
            th.keyid = patient.keyid;
            th.addresses = patient.addresses;
            th.categories = patient.categories;
            if (string.IsNullOrEmpty(th.snils))
                th.snils = patient.snils;
        }


        /// <summary>
        /// phone and policy_serial are checked here, though none of the copy methods above set
        /// them. Birthdate, growth and weight are not checked.
        /// </summary>
        public static bool IsEmpty(this ECPLib.Common.Patient.Models.Patient th)
        {
            return string.IsNullOrEmpty(th.email) &&
                        string.IsNullOrEmpty(th.fio) &&
                        string.IsNullOrEmpty(th.firstname) &&
                        string.IsNullOrEmpty(th.lastname) &&
                        string.IsNullOrEmpty(th.name) &&
                        string.IsNullOrEmpty(th.patronymic) &&
                        string.IsNullOrEmpty(th.key) &&
                        string.IsNullOrEmpty(th.main_address) &&
                        string.IsNullOrEmpty(th.phone) &&
                        string.IsNullOrEmpty(th.snils) &&
                        string.IsNullOrEmpty(th.sex) &&
                        string.IsNullOrEmpty(th.policy_num) &&
                        string.IsNullOrEmpty(th.policy_serial);
        }

    }
}
