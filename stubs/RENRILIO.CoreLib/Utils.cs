// Stand-in for RENRILIO.CoreLib's id and byte helpers (IdConverter, BytesParser) and its constants,
// which no registry serves. Only the members src/ calls.
using System;
using System.Text;

namespace RENRILIO.CoreLib.Utils
{
    /// <summary>
    /// Packs a library number and an entry number into one id: entry * 10000 + library.
    /// </summary>
    public static class IdConverter
    {
        private const ulong LibBase = 10000;

        public static ulong GetUlongId(ushort lib, uint id) => id * LibBase + lib;

        public static (ushort lib, uint id) ParseUlongId(ulong value) => ((ushort)(value % LibBase), (uint)(value / LibBase));

        /// <summary>
        /// Repacks an ECP id; throws when its entry part does not fit a uint.
        /// </summary>
        public static ulong ConvertBigIdToUlongId(ulong value)
        {
            var entry = value / LibBase;
            if (entry > uint.MaxValue)
                throw new OverflowException($"Id {value} does not fit a library id.");
            return GetUlongId((ushort)(value % LibBase), (uint)entry);
        }

        public static ulong ConvertBigIdToUlongId(string value) => ConvertBigIdToUlongId(ulong.Parse(value));
    }

    public static class BytesParser
    {
        public static byte[]? ConvertTextByUTF8(string? text) => text == null ? null : Encoding.UTF8.GetBytes(text);
    }
}

namespace RENRILIO.CoreLib.Constants
{
    /// <summary>
    /// Ids that stand for the system itself when a record has no patient, doctor or clinic.
    /// </summary>
    public static class RENRILIOConstants
    {
        public const ulong SystemPatient = 0;
        public const ulong SystemDoctor = 0;
        public const ulong SystemLPU = 0;
    }
}
