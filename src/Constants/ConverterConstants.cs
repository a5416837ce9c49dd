/*
 * Holds the numeric identifiers the converters use. The const fields are ulong level codes and
 * ushort library numbers fixed at compile time. The static ulong fields are computed once, when
 * the class is first initialized, by IdConverter.GetUlongId from a pair of numbers; WarningsRepo
 * makes the same call to join a result's Lib and Id into one ulong. ModelRecipeBaseExtentions
 * reads PrescriptionId from here.
 */
using RENRILIO.CoreLib.Utils;

namespace RENRILIO.ECPIntegration.Constants
{
    internal static class ConverterConstants
    {
        /// <summary>
        /// Has the value 14, the same Lib number that WarningsRepo sends with its code lookup.
        /// Being const, it is copied into each call site when compiled.
        /// </summary>
        internal const ushort WallLib = 14;
        
        public const ulong WarningLevel = 253;

        public const ulong DrugLevel = 0xbc2;
        public const ulong LiquidId = 10890069;
        public const ulong DosageLevel = 0xbc3;

        public const ulong DiseaseLevel = 0xbbc;

        public const ulong PharmFormLevel = 0xbc4;

        public const ulong MethodLevel = 0xbc5;
        public const ushort MethodLib = 26;

        public const ulong MultiplicityLevel = 0xbc6;

        public const ulong OnceDoseLevel = 0xbc8;

        public const ulong DurationLevel = 0xbc7;

        public const ulong PatologyLevel = 0x398;



        public static ulong GenPassportEntity = IdConverter.GetUlongId(81, 432);
        public static ulong ConstantParameters = IdConverter.GetUlongId(81, 150);
        public static ulong Antrophometric = IdConverter.GetUlongId(81, 332); //Антропометрические данные
        /// <summary>
        /// GetRecords in ModelRecipeBaseExtentions uses this as the EndId of each prescription
        /// record, so changing it changes where those records point.
        /// </summary>
        public static ulong PrescriptionId = IdConverter.GetUlongId(188, 2u);
        public static ulong AllergyAnamnesisId = IdConverter.GetUlongId((ushort)81, 229u);        //Аллергологический анамнез
        public static ulong AdditionalInformation = IdConverter.GetUlongId((ushort)81, 370u);     //Дополнительная информация
        public static ulong Pharm = IdConverter.GetUlongId((ushort)34, 2u);
        /// <summary>
        /// Unlike its neighbours, this is a plain literal and is not built by
        /// IdConverter.GetUlongId.
        /// </summary>
        public static ulong PharmLeve = 277ul;
        public static ulong DosageId = IdConverter.GetUlongId((ushort)26, 2039u);
        public static ulong PharmFormId = IdConverter.GetUlongId((ushort)69, 947u);
        public static ulong MainDiagnosisId = IdConverter.GetUlongId((ushort)81, 11u);
        public static ulong CoDiagnosisId = IdConverter.GetUlongId((ushort)81, 13u);
        public static ulong Allergy = IdConverter.GetUlongId((ushort)25, 1611u);

        public static ulong BirthdateId = IdConverter.GetUlongId((ushort)81, 151u);               //дата рождения
        public static ulong Sex = IdConverter.GetUlongId(57, 75u);
        public static ulong MaleSex = IdConverter.GetUlongId(11, 1u);
        public static ulong FemaleSex = IdConverter.GetUlongId(11, 2u);
        public static ulong Heigh = IdConverter.GetUlongId(44, 7725u);//высота
        public static ulong Weight = IdConverter.GetUlongId(44, 7726u);//масса тела

        public static ulong ECPGenePassport = IdConverter.GetUlongId(100, 41u);
    }
}
