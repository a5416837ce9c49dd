/*
 * Drives the patient side of ECPRepository end to end against the in-memory store from
 * TestData.NewRepository. Patients enter either through UpsertPatient (a patient, a user, a doctor
 * id and a doctor name) or through UpsertMIS, which also registers the doctor, clinic and
 * department codes of a user. Reads are then checked by id, by MIS code, by doctor, in bulk and by
 * search. Protocols and recipes added with AddProtocol and AddReciepts show up in the patient
 * views. GetPatient is read both ways: by default, and with false, which gives the stored
 * document.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ECPLib.Common.General.Models;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Entities.Exceptions;
using RENRILIO.ECPIntegration.Constants;
using RENRILIO.ECPIntegration.Models;
using Xunit;

namespace RENRILIO.ECPIntegration.Tests
{
    public class PatientTests
    {
        /// <summary>
        /// Every field is filled for user 7; tests change only the patient code, so a second call
        /// with the same code points to the same patient.
        /// </summary>
        private static MISData Mis(string patientCode = "pat-1") => new()
        {
            UserId = 7, DoctorCode = "doc", DoctorName = "Dr House", ClinicCode = "clinic", ClinicName = "City clinic",
            DepartmentCode = "dep", DepartmentName = "Surgery", Patient = TestData.Patient(patientCode)
        };

        [Fact]
        public async Task UpsertPatient_stores_the_patient_and_a_second_upsert_replaces_what_changed()
        {
            var (repository, store) = TestData.NewRepository();
            var patient = TestData.Patient();

            // The saved id comes back as a string and is parsed to a ulong for reads by id.
            var saved = await repository.UpsertPatient(patient, 7, 20120, "Dr House");
            var id = ulong.Parse(saved.id);
            // The birthdate record is taken before the second upsert, to show that changing weight
            // and disease leaves the unchanged birthdate record Active.
            var birthdate = (await store.GetPatientsRecordsByEntity(id, ConverterConstants.BirthdateId)).Single();
            patient.weight = 90;
            patient.disease = new() { new Concept { id = "4440025" } };
            await repository.UpsertPatient(patient, 7, 20120, "Dr House");

            var read = await repository.GetPatient(id);
            Assert.Equal(90, read.weight);
            Assert.Equal("4440025", Assert.Single(read.disease).id);
            Assert.Equal(RENRILIODataStatus.Active, (await store.GetRecordById(birthdate.Id)).Status);
        }

        [Fact]
        public async Task GetPatient_joins_registry_identity_stored_fields_diagnoses_and_actual_protocols()
        {
            var (repository, _) = TestData.NewRepository();
            var id = (await repository.UpsertPatient(TestData.Patient(), 7, 20120, "Dr House")).id;
            var checkLog = TestData.CheckLog(id);
            await repository.AddProtocol(checkLog);

            var read = await repository.GetPatient(ulong.Parse(id));
            var stored = await repository.GetPatient(ulong.Parse(id), false);

            // The default read joins registry identity, such as SNILS, with stored weight and
            // growth.
            Assert.Equal(("Petrov", "123-456-789 00", 80d, 180d), (read.lastname, read.snils, read.weight.Value, read.growth.Value));
            // Each list holds one concept: disease, co-disease and allergy in that order.
            Assert.Equal(new[] { "1110025", "2220025", "3330025" }, new[] { read.disease, read.co_disease, read.allergy }.Select(c => Assert.Single(c).id));
            // The protocol saved for this patient is listed as actual.
            Assert.Equal(new[] { checkLog.id }, read.actualProtocols);
            // The default read has no phone, while the stored document read with false keeps "+7
            // 900".
            Assert.Null(read.phone);
            Assert.Equal(("+7 900", "1110025"), (stored.phone, Assert.Single(stored.disease).id));
            // An unknown id gives null rather than an exception.
            Assert.Null(await repository.GetPatient(999990119));
        }

        [Fact]
        public async Task GetPatient_by_code_finds_the_patient_the_user_registered()
        {
            var (repository, _) = TestData.NewRepository();
            var mis = await repository.UpsertMIS(Mis());

            // Codes are looked up per user: the same code under user 8 gives null, and so does
            // another code under user 7.
            Assert.Equal(mis.Patient.id, (await repository.GetPatient("pat-1", 7)).id);
            Assert.Null(await repository.GetPatient("pat-2", 7));
            Assert.Null(await repository.GetPatient("pat-1", 8));
        }

        [Fact]
        public async Task UpsertMIS_stores_doctor_clinic_department_and_patient_and_refuses_a_missing_patient()
        {
            var (repository, _) = TestData.NewRepository();

            var mis = await repository.UpsertMIS(Mis());

            // UpsertMIS assigns ids to the doctor, clinic and department and stores the patient
            // document, read back here with weight 80. MISData without a Patient throws
            // BadPatinentException.
            Assert.All(new[] { mis.DoctorId, mis.ClinicId, mis.DepartmentId }, id => Assert.NotNull(id));
            Assert.Equal(80, (await repository.GetPatient(ulong.Parse(mis.Patient.id), false)).weight);
            await Assert.ThrowsAsync<BadPatinentException>(() => repository.UpsertMIS(new MISData { UserId = 7 }));
        }

        [Fact]
        public async Task GetMIS_gives_the_ids_and_names_registered_by_UpsertMIS()
        {
            var (repository, _) = TestData.NewRepository();
            var mis = await repository.UpsertMIS(Mis());

            // The first call passes no department code; the second passes an unknown patient code
            // with a known department.
            var withClinic = await repository.GetMIS(7, "pat-1", "doc", "clinic", null);
            var withDepartment = await repository.GetMIS(7, "unknown", "doc", "clinic", "dep");

            Assert.Equal((mis.Patient.id, mis.DoctorId, "Dr House", mis.ClinicId, "City clinic"),
                (withClinic.Patient.id, withClinic.DoctorId, withClinic.DoctorName, withClinic.ClinicId, withClinic.ClinicName));
            Assert.Equal((mis.DepartmentId, "Surgery"), (withDepartment.DepartmentId, withDepartment.DepartmentName));
            // An unknown patient code still resolves the doctor, clinic and department, but
            // Patient is null.
            Assert.Null(withDepartment.Patient);
        }

        [Fact]
        public async Task UpsertMISAndGetFullPatient_gives_the_patients_actual_protocols_with_actual_drugs_and_recipes()
        {
            var (repository, _) = TestData.NewRepository();
            var mis = await repository.UpsertMIS(Mis());
            var checkLog = TestData.CheckLog(mis.Patient.id);
            // Repealing drugs[1] leaves c1 and d1 as the protocol's actual drugs.
            checkLog.drugs[1].repeal = true;
            await repository.AddProtocol(checkLog);
            await repository.AddReciepts(checkLog.id, "d1", new[] { new ECPLib.Common.Recipes.Models.ModelRecipeBase { id = "r1", IdPatient = mis.Patient.id, IdDoc = "20120" } });

            // A fresh MISData with the same code "pat-1" finds the patient registered above.
            var full = await repository.UpsertMISAndGetFullPatient(Mis());

            var protocol = Assert.Single(full.Protocols);
            Assert.Equal(checkLog.id, protocol.id);
            // The repealed drug is left out; the recipe r1 added to d1 is shown on it, and the
            // liquid l1 is listed separately.
            Assert.Equal(new[] { "c1", "d1" }, protocol.drugs.Select(d => d.key).OrderBy(k => k));
            Assert.Equal(new[] { "r1" }, protocol.drugs.Single(d => d.key == "d1").recipes);
            Assert.Equal("l1", Assert.Single(protocol.liquids).key);
        }

        [Fact]
        public async Task GetPatientsByDoctor_gives_the_doctors_patients()
        {
            var (repository, _) = TestData.NewRepository();
            var first = await repository.UpsertPatient(TestData.Patient("a"), 7, 20120, "Dr House");
            var second = await repository.UpsertPatient(TestData.Patient("b"), 7, 20120, "Dr House");
            // This patient belongs to doctor 30120, so it is left out of the result for doctor
            // 20120.
            await repository.UpsertPatient(TestData.Patient("c"), 7, 30120, "Dr Who");

            var patients = await repository.GetPatientsByDoctor(20120);

            Assert.Equal(new[] { first.id, second.id }, patients.Select(p => p.Id.ToString()).OrderBy(i => i));
        }

        [Fact]
        public async Task GetPatientsInfo_reads_the_registry_or_the_stored_documents()
        {
            var (repository, _) = TestData.NewRepository();
            var id = ulong.Parse((await repository.UpsertPatient(TestData.Patient(), 7, 20120, "Dr House")).id);

            // The unknown id 999990119 is skipped in both modes, so each list holds only the saved
            // patient.
            var fromRegistry = Assert.Single(await repository.GetPatientsInfo(new[] { id, 999990119ul }));
            var fromStore = Assert.Single(await repository.GetPatientsInfo(new[] { id, 999990119ul }, false));

            Assert.Equal(("Petrov", id, 7ul), (fromRegistry.Lastname, fromRegistry.Id.Value, fromRegistry.UserId));
            Assert.Equal(("Petrov", id, 7ul), (fromStore.Lastname, fromStore.Id.Value, fromStore.UserId));
            // The two modes give separate objects with the same lastname, id and user.
            Assert.NotSame(fromRegistry, fromStore);
        }

        [Fact]
        public async Task SearchPatient_finds_by_SNILS_then_by_email()
        {
            var (repository, _) = TestData.NewRepository();
            var id = (await repository.UpsertPatient(TestData.Patient(), 7, 20120, "Dr House")).id;

            // SNILS is tried first. With a wrong SNILS the email is tried next, and a wrong email
            // too throws NotFoundException. Empty arguments throw ArgumentNullException instead.
            Assert.Equal(id, (await repository.SearchPatient(new SearchPatientArgs { SNILS = "123-456-789 00" })).id);
            Assert.Equal(id, (await repository.SearchPatient(new SearchPatientArgs { SNILS = "000", Email = "pat-1@example.org" })).id);
            await Assert.ThrowsAsync<NotFoundException>(() => repository.SearchPatient(new SearchPatientArgs { SNILS = "000", Email = "x@example.org" }));
            await Assert.ThrowsAsync<ArgumentNullException>(() => repository.SearchPatient(new SearchPatientArgs()));
        }
    }
}
