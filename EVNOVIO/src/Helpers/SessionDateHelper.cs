using System;
using System.Globalization;

namespace EVNOVIO.Helpers
{
    /// <summary>
    /// Helpers for parsing session update timestamps and building display labels.
    /// </summary>
    public static class SessionDateHelper
    {
        /// <summary>
        /// Parse the best available timestamp and return the corresponding local date.
        /// </summary>
        public static DateTime GetLocalDate(string updatedAt, string createdAt)
        {
            // A string that has no offset is read as local time. The created timestamp is tried
            // only when the updated one fails to parse.
            if (DateTimeOffset.TryParse(updatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var updated) ||
                DateTimeOffset.TryParse(createdAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out updated))
            {
                return updated.LocalDateTime;
            }

            // MinValue means neither timestamp parsed. GetGroupLabel turns it into the "earlier"
            // label.
            return DateTime.MinValue;
        }

        /// <summary>
        /// Build a compact timeline group label for a timestamp.
        /// </summary>
        public static string GetGroupLabel(DateTime date, DateTime now)
        {
            if (date == DateTime.MinValue)
            {
                return "更早";
            }

            // Only the calendar day counts, so 00:01 and 23:59 on the same date share one group.
            if (date.Date == now.Date)
            {
                return "今天";
            }

            // The year is shown only for other years, so labels within the current year stay
            // short.
            if (date.Year != now.Year)
            {
                return date.ToString("yyyy年M月d日", CultureInfo.InvariantCulture);
            }

            return date.ToString("M月d日", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Return the display time for same-day session rows.
        /// </summary>
        public static string GetTimeLabel(DateTime date, DateTime now)
        {
            // Rows from other days show no time, because their group label already gives the date.
            if (date.Date != now.Date)
            {
                return string.Empty;
            }

            return date.ToString("HH:mm", CultureInfo.InvariantCulture);
        }
    }
}
