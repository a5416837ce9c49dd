// Stand-in for ECPLib, the data transfer objects of the ECP medical information system, which no
// registry serves. Plain classes with the lower-case members src/ uses; dates are Unix milliseconds.
using System.Collections.Generic;
using ECPLib.Checkup.Models;
using ECPLib.Common.Drugs.Models;
using ECPLib.Common.General.Models;

namespace ECPLib.Common.General.Models
{
    /// <summary>
    /// A knowledge base concept, such as a disease or an allergy.
    /// </summary>
    public class Concept
    {
        public string? id { get; set; }
    }
}

namespace ECPLib.Common.Drugs.Models
{
    public class Drug
    {
        public string? id { get; set; }
        public string? key { get; set; }
        public int? group { get; set; }
        public long date { get; set; }
        public bool edit { get; set; }
        public string? proto { get; set; }
        public string? proto_key { get; set; }
        public string? proto_date { get; set; }
        public bool phantom { get; set; }
        public bool repeal { get; set; }
        public string? repealproto { get; set; }
        public string? repealdate { get; set; }
        public string? mnnid { get; set; }
        public string? duration_id { get; set; }
        public string? freq_id { get; set; }
        public DrugSchedule? schedule { get; set; }
        public DrugDosage? dosage { get; set; }
        public List<string>? recipes { get; set; }
    }

    public class DrugSchedule
    {
        public long? dateFinish { get; set; }
    }

    public class DrugDosage
    {
        public string? form { get; set; }
        public string? method { get; set; }
        public List<DosageValue>? dosage { get; set; }
    }

    /// <summary>
    /// One dosage: up to two values, each with the id of its unit.
    /// </summary>
    public class DosageValue
    {
        public double? value_1 { get; set; }
        public string? id_1 { get; set; }
        public double? value_2 { get; set; }
        public string? id_2 { get; set; }
    }
}

namespace ECPLib.Checkup.Models
{
    public class Warning
    {
        public string? type { get; set; }
        public int step { get; set; }
        public double value { get; set; }
        public double trust { get; set; }
        public List<WarningSubject>? subjects { get; set; }
    }

    /// <summary>
    /// A drug a warning is about, by its key in the check log.
    /// </summary>
    public class WarningSubject
    {
        public string? drugkey { get; set; }
    }
}

namespace ECPLib.Common.Recipes.Models
{
    public class ModelRecipeBase
    {
        public string? id { get; set; }
        public string? IdPatient { get; set; }
        public string? IdDoc { get; set; }
        public string? IdClinic { get; set; }
        public string? IdDep { get; set; }
    }
}

namespace ECPLib.Common.Patient.Models
{
    /// <summary>
    /// A check of a prescription: its drugs and infusions (liquids) and the warnings found.
    /// </summary>
    public class CheckLog
    {
        public string? id { get; set; }
        public long date { get; set; }
        public bool repeal { get; set; }
        public string? patientid { get; set; }
        public string? doctor_id { get; set; }
        public string? doctor_code { get; set; }
        public string? clinic_id { get; set; }
        public string? clinic_code { get; set; }
        public string? dep_id { get; set; }
        public string? dep_code { get; set; }
        public Patient? patient { get; set; }
        public List<Drug> drugs { get; set; } = new();
        public List<Drug> liquids { get; set; } = new();
        public List<Warning>? warnings { get; set; }
    }

    public class Patient
    {
        public string? id { get; set; }
        public string? key { get; set; }
        public string? keyid { get; set; }
        public string? miscode { get; set; }
        public string? misid { get; set; }
        public string? name { get; set; }
        public string? firstname { get; set; }
        public string? lastname { get; set; }
        public string? patronymic { get; set; }
        public string? fio { get; set; }
        public string? sex { get; set; }
        public double? birthdate { get; set; }
        public double? growth { get; set; }
        public double? weight { get; set; }
        public string? email { get; set; }
        public string? phone { get; set; }
        public string? snils { get; set; }
        public string? passport { get; set; }
        public string? policy_num { get; set; }
        public string? policy_serial { get; set; }
        public string? medcard_num { get; set; }
        public string? main_address { get; set; }
        public List<string>? addresses { get; set; }
        public List<string>? categories { get; set; }
        public List<string>? labparams { get; set; }
        public bool? alcohol { get; set; }
        public bool? driving { get; set; }
        public bool? pregnancy { get; set; }
        public bool? lactation { get; set; }
        public int? trimester { get; set; }
        public int? gestation { get; set; }
        public bool? undefined { get; set; }
        public List<Concept>? disease { get; set; }
        public List<Concept>? co_disease { get; set; }
        public List<Concept>? allergy { get; set; }
        public HashSet<string>? actualProtocols { get; set; }
        public bool genpassport_exist { get; set; }
    }

    /// <summary>
    /// One gene mutation of a gene passport.
    /// </summary>
    public class Mutation
    {
        public string? value { get; set; }
    }
}
