/*
 * Reads end times, cancellation status and id validity from an ECP Drug model. GetEndDateTime and
 * GetCancellationTimeAndStatus both read schedule.dateFinish as milliseconds since the Unix epoch
 * and turn it into a UTC DateTime. GetCancellationTimeAndStatus also picks a status by precedence:
 * phantom first, then repeal, then schedule. Check appends a message to a shared StringBuilder
 * instead of throwing, so failures can be gathered and raised together through ThrowIfNeed.
 */
using System;
using System.Text;

using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;

using ECPLib.Common.Drugs.Models;

using global::System.Text.RegularExpressions;

using MongoDB.Bson;

namespace RENRILIO.ECPIntegration.Extensions
{
    internal static class DrugExtensions
    {
        public static DateTime? GetEndDateTime(this Drug drug)
        {
            if (drug.schedule != null)
            {
                if (drug.schedule.dateFinish != null)
                {
                    DateTime dateBase = new DateTime(1970, 01, 01, 0, 0, 0, DateTimeKind.Utc);
                    // For example, a dateFinish of 86400000 lands exactly one day after the epoch.
                    return dateBase.AddMilliseconds(drug.schedule.dateFinish.Value);

                }
            }
            return null;
        }

        public static (DateTime, RENRILIODataStatus) GetCancellationTimeAndStatus(this Drug drug, DateTime creationTime)
        {
            // Phantom is tested first and wins even when the drug is also repealed; the drug then
            // ends at its own creation time.
            if (drug.phantom)
                return (creationTime, RENRILIODataStatus.Obsolete);
            else if (drug.repeal)
            {
                Regex regex = new Regex(@"(\d+)_(\d+)");
                // A repealproto that parses as a BSON ObjectId gives the cancel time from its
                // embedded timestamp, and it takes precedence over repealdate.
                if (ObjectId.TryParse(drug.repealproto, out var objId))
                    return (objId.CreationTime, RENRILIODataStatus.Canceled);
                if (drug.repealdate != null)
                {
                    // The regex is unanchored, so the first digits_digits run anywhere in the
                    // string is used. Group 1 becomes the year and group 2 the month.
                    var match = regex.Match(drug.repealdate);
                    if (match.Success)
                    {
                        int year = int.Parse(match.Groups[1].Value);
                        string monthValue = match.Groups[2].Value;
                        if (monthValue[0] == '0')
                            monthValue = monthValue.Substring(1);
                        // For example, the month text "07" becomes 7. A digit run too long for int
                        // makes int.Parse throw. A month outside 1 to 12 makes the DateTime
                        // constructor throw ArgumentOutOfRangeException.
                        int month = int.Parse(monthValue);
                        DateTime dateTimeBase = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
                        // The cancel time is the first moment of the following month, so the named
                        // month counts in full. Month 12 rolls into January of the next year
                        // through AddMonths.
                        return (dateTimeBase.AddMonths(1), RENRILIODataStatus.Canceled);
                    }
                }
                // A repeal with no usable proto and no matching date is stamped with the current
                // time.
                return (DateTime.UtcNow, RENRILIODataStatus.Canceled);
            }
            else if (drug.schedule != null)
            {
                if (drug.schedule.dateFinish != null)
                {
                    DateTime dateBase = new DateTime(1970, 01, 01, 0, 0, 0, DateTimeKind.Utc);
                    return (dateBase.AddMilliseconds(drug.schedule.dateFinish.Value), RENRILIODataStatus.Default);
                }
            }

            // With no phantom or repeal flag and no end date, the drug stays open until the
            // maximum cancellation time.
            return (RENRILIORecord.CancellationTimeMax, RENRILIODataStatus.Default);
        }



        public static bool Check(this Drug drug, StringBuilder forResult)
        {
            // The id must be present and parse as ulong; negative, fractional or over-large values
            // fail. The message quotes the raw id, or "null".
            if (string.IsNullOrEmpty(drug.id) || !ulong.TryParse(drug.id, out _))
            {
                forResult.Append("Failed to parse drug id! Id: ");
                forResult.Append(drug.id ?? "null");
                forResult.Append("\n\n");
                return false;
            }
            else
                return true;
        }

    }


}
