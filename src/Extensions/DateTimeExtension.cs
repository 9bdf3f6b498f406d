using System;

namespace FensaZo.Common.Extensions
{
    public static class DateTimeExtension
    {
        public static long ToTimestamp(this DateTime dateTime)
        {
            // An Unspecified Kind is treated as local time. Sub-second parts are truncated.
            return new DateTimeOffset(dateTime.ToUniversalTime())
                   .ToUnixTimeSeconds();
        }

        /// <summary>
        /// The instance value is ignored; the result is always local time for the timestamp.
        /// </summary>
        public static DateTime FromTimestamp(this DateTime dateTime, long timestamp)
        {
            return DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime;
        }
    }
}
