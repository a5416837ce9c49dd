/*
 * Turns an ECP recipe into storage records. GetRecords parses the patient, doctor, clinic and
 * department ids from strings. It throws BadRecieptException when the patient or doctor id is not
 * a ulong. Otherwise it emits at most one RENRILIORecord, running from the patient to the
 * prescription node and parented to the given drug and header.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Data.Enums.Promts;
using RENRILIO.CoreLib.Utils;
using ECPLib.Common.Recipes.Models;
using RENRILIO.ECPIntegration.Constants;
using MongoDB.Bson;

namespace RENRILIO.ECPIntegration.Extensions
{
    internal static class ModelRecipeBaseExtentions
    {
        /// <summary>
        /// Создает набор <see cref="RENRILIORecord"/> для описания рецепта в МИС ЕЦП
        /// </summary>
        /// <returns>
        /// Сгенерированный набор данных
        /// </returns>
        /// <exception cref="BadRecieptException"></exception>
        public static List<RENRILIORecord> GetRecords(this ModelRecipeBase recipeBase, RENRILIOId drugId, RENRILIOId headerId)
        {
            var records = new List<RENRILIORecord>();

            bool patientIdParsed = ulong.TryParse(recipeBase.IdPatient, out var patientId);
            bool docIdParsed = ulong.TryParse(recipeBase.IdDoc, out var docId);
            bool clinicIdParsed = ulong.TryParse(recipeBase.IdClinic, out var clinicId);
            // A null or empty recipe id makes the method return an empty list instead of throwing.
            // The id only needs to be non-empty, not numeric.
            bool idParsed = !string.IsNullOrEmpty(recipeBase.id);
            // Clinic and department are optional, so an unparsable value becomes null rather than
            // an error.
            ulong? clinicIdNullable = default;
            if (clinicIdParsed)
                clinicIdNullable = clinicId;
            if (!patientIdParsed)
                throw new BadRecieptException("patientId can't be parsed as ulong!");
            else if (!docIdParsed)
                throw new BadRecieptException("doctorId can't be parsed as ulong!");
            else if (patientIdParsed && docIdParsed && idParsed)
            {

                ulong? departmentId = default;
                if (ulong.TryParse(recipeBase.IdDep, out var d))
                    departmentId = d;
                // The recipe id goes to the constructor as UTF-8 bytes and again as Value through
                // BytesParser. The whole recipe is stored as a BSON document. StartId is the
                // patient and EndId is ConverterConstants.PrescriptionId.
                records.Add(new RENRILIORecord((BsonDocument?)null, Encoding.UTF8.GetBytes(recipeBase.id))
                {
                    BsonValue = recipeBase.ToBsonDocument(),
                    CreationTime = DateTime.UtcNow,
                    ClinicId = clinicIdNullable,
                    PatientId = patientId,
                    DoctorId = docId,
                    DepartmentId = departmentId,
                    Status = RENRILIODataStatus.Default,
                    HeaderId = headerId,
                    StartId = patientId,
                    EndId = ConverterConstants.PrescriptionId,
                    ParsingPromt = new ParsingPromt(ValueContentType.ObjectId, BsonContentType.Document),
                    Type = RENRILIODataType.Default,
                    ParentId = drugId,
                    Value = BytesParser.ConvertTextByUTF8(recipeBase.id)
                });
            }
            return records;
        }

    }

    /// <summary>
    /// GetRecords throws this when the patient or doctor id is not a ulong; the message names which
    /// one failed.
    /// </summary>
    public class BadRecieptException : Exception
    {
        public BadRecieptException(string message) : base(message) { }
    }
}
