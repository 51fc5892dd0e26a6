using System;

namespace Peltafen.Compliance
{
    /// <summary>
    /// Date helpers used across the parts.
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Drops the part below a millisecond, so a timestamp keeps the same value once stored and
        /// read back; the kind is kept.
        /// </summary>
        public static DateTime Truncate(this DateTime value)
        {
            return new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerMillisecond, value.Kind);
        }

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC, the time value charts in the browser take; a local
        /// or unspecified time is read as UTC.
        /// </summary>
        public static long ToUnixEpochForJavascript(this DateTime value)
        {
            return (long)(DateTime.SpecifyKind(value, DateTimeKind.Utc) - DateTime.UnixEpoch).TotalMilliseconds;
        }
    }
}
