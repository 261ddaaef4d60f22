using System;
using System.Net.Mail;

namespace APICommon
{
    /// <summary>
    /// Date conversions and checks shared by the client parts.
    /// </summary>
    public static class GeneralHelper
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long ConvertUtcDateTimeToEpochMilliseconds(DateTime utcDateTime)
        {
            return (long)(utcDateTime.ToUniversalTime() - UnixEpoch).TotalMilliseconds;
        }

        public static DateTime ConvertEpochMillisecondsToUtcDateTime(long epochMilliseconds)
        {
            return UnixEpoch.AddMilliseconds(epochMilliseconds);
        }

        /// <summary>
        /// How long ago a local time was, in words, e.g. "just now", "5 minutes ago",
        /// "3 days ago"; beyond a year the date itself.
        /// </summary>
        public static string ConvertDateToTimeSinceString(DateTime localDateTime)
        {
            TimeSpan since = DateTime.Now - localDateTime;
            if (since.TotalMinutes < 1)
            {
                return "just now";
            }
            if (since.TotalHours < 1)
            {
                return Plural((int)since.TotalMinutes, "minute") + " ago";
            }
            if (since.TotalDays < 1)
            {
                return Plural((int)since.TotalHours, "hour") + " ago";
            }
            if (since.TotalDays < 30)
            {
                return Plural((int)since.TotalDays, "day") + " ago";
            }
            if (since.TotalDays < 365)
            {
                return Plural((int)(since.TotalDays / 30), "month") + " ago";
            }
            return "on " + localDateTime.ToString("d MMM yyyy");
        }

        private static string Plural(int count, string unit)
        {
            return count + " " + unit + (count == 1 ? "" : "s");
        }

        /// <summary>
        /// True for a single plain address with a dot in its domain, e.g. "name@host.com".
        /// </summary>
        public static bool IsValidEmail(string emailAddress)
        {
            if (string.IsNullOrWhiteSpace(emailAddress))
            {
                return false;
            }

            try
            {
                var address = new MailAddress(emailAddress.Trim());
                return address.Address == emailAddress.Trim() && address.Host.Contains(".");
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
