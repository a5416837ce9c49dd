/*
 * Checks the rules behind the patient and MIS jobs: how Converter.ConvertPatient reads sex
 * spellings, which stored fields a repeated UpsertPatient replaces, when MISData.GetDepartment
 * gives a department, and how GetPatient chooses between the registry and the stored document. The
 * last test builds its parts from RENRILIOFactory instead of TestData, so it can write to the
 * EntitiesRepository directly and create a registry patient with no stored document.
 */
using System.Linq;
using System.Threading.Tasks;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Entities;
using RENRILIO.CoreLib.Services;
using RENRILIO.ECPIntegration.Constants;
using RENRILIO.ECPIntegration.Extensions;
using RENRILIO.ECPIntegration.Models;
using RENRILIO.ECPIntegration.Storage;
using SM.Measurer;
using Xunit;
using CorePatient = RENRILIO.CoreLib.Entities.Models.Patient;

namespace RENRILIO.ECPIntegration.Tests
{
    /// <summary>
    /// The rules that the patient and MIS jobs rest on.
    /// </summary>
    public class PatientRulesTests
    {
        [Fact]
        public void ConvertPatient_reads_Cyrillic_and_Latin_sex_spellings_and_keeps_an_unknown_one_without_a_value()
        {
            // Converts a sample patient with only sex changed, then reads ValueA of the one record
            // whose EndId is the sex entity. Single fails if there are zero or several such
            // records, so even an unknown spelling must still yield exactly one record.
            double? Sex(string sex)
            {
                var patient = TestData.Patient();
                patient.sex = sex;
                Converter.ConvertPatient(patient, 10119, 20120, null, null, null, null, null, out var records);
                return records.Single(r => r.EndId == ConverterConstants.Sex).ValueA;
            }

            // Three male spellings map to 1, two female spellings map to 2, and "x" keeps its
            // record but with a null value.
            Assert.Equal(new double?[] { 1, 1, 1, 2, 2, null }, new[] { "М", "male", "Мужской", "Ж", "Woman", "x" }.Select(Sex));
        }

        [Fact]
        public async Task Birthdate_weight_and_height_are_replaced_only_by_a_different_value()
        {
            var (repository, store) = TestData.NewRepository();
            var patient = TestData.Patient();
            var id = ulong.Parse((await repository.UpsertPatient(patient, 7, 20120, "Dr House")).id);
            async Task<RENRILIODataStatus> FirstStatus(ulong entity) => (await store.GetPatientsRecordsByEntity(id, entity)).First().Status;

            // In the second upsert, birthdate becomes null, growth changes to 181, and weight
            // stays the same.
            patient.birthdate = null;
            patient.growth = 181;
            await repository.UpsertPatient(patient, 7, 20120, "Dr House");

            // A null birthdate and an unchanged weight leave their records Active; only the
            // changed height record becomes ReplacedPart.
            Assert.Equal(RENRILIODataStatus.Active, await FirstStatus(ConverterConstants.BirthdateId));
            Assert.Equal(RENRILIODataStatus.Active, await FirstStatus(ConverterConstants.Weight));
            Assert.Equal(RENRILIODataStatus.ReplacedPart, await FirstStatus(ConverterConstants.Heigh));
        }

        [Fact]
        public void GetDepartment_gives_null_with_neither_code_nor_id()
        {
            // A name alone, even with a clinic, gives null. A code alone gives a department named
            // by that code, and an id alone gives one with that id.
            Assert.Null(new MISData { DepartmentName = "Surgery", ClinicId = 30121 }.GetDepartment());
            Assert.Equal("dep", new MISData { DepartmentCode = "dep" }.GetDepartment().Name);
            Assert.Equal(40122ul, new MISData { DepartmentId = 40122 }.GetDepartment().Id);
        }

        [Fact]
        public async Task GetPatient_falls_back_to_the_registry_without_a_stored_document_and_to_the_document_without_the_registry()
        {
            // The Guid makes the first argument different on every run.
            var (reader, writer, measurer) = RENRILIOFactory.Create("tarantool-" + System.Guid.NewGuid(), "mongodb://localhost:27017", false);
            var entities = new EntitiesRepository(TestData.Umkb(), measurer);
            var repository = new ECPRepository(reader, writer, entities, measurer, new WarningsRepo(TestData.Umkb()), null);
            // This patient exists only in the registry, and the one upserted under 5550119 exists
            // only as a stored document.
            var registered = await entities.UpsertPatient(new CorePatient { Lastname = "Registry" }, 7, 20120, "Dr House");
            await repository.UpsertPatient(TestData.Patient(), 5550119, null, null, null);

            // Asking for the stored document of a registry-only patient still returns the
            // registry's lastname.
            Assert.Equal("Registry", (await repository.GetPatient(registered.Id.Value, false)).lastname);
            var stored = await repository.GetPatient(5550119);
            // By default the document-only patient comes back with no lastname but with weight 80
            // from the document. With false, its stored lastname "Petrov" is read.
            Assert.Equal((null, 80d), (stored.lastname, stored.weight.Value));
            Assert.Equal("Petrov", (await repository.GetPatient(5550119, false)).lastname);
        }
    }
}
