namespace Peltafen.Compliance.Agent
{
    /// <summary>
    /// Plain implementation of ISchedule. No property checks its value, so ranges for Hour, Minute
    /// and DayOfMonth are left to whoever reads the schedule.
    /// </summary>
    public class ScheduleBase: ISchedule
    {
        /// <summary>
        /// When this instance is inactive, schedule shall not be used.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Defines frequency.
        /// </summary>
        public ScheduleKind ScheduleKind { get; set; }

        /// <summary>
        /// Time of day for the run, alongside TimeZoneOffset. Nothing here limits the values.
        /// </summary>
        public int Hour { get; set; }
        public int Minute { get; set; }

        /// <summary>
        /// Time zone (minutes from UTC).
        /// </summary>
        public int TimeZoneOffset { get; set; }

        /// <summary>
        /// If the <see cref="ScheduleKind" /> is of <see cref="ScheduleKind.Weekly" />, this is days on which the schedule will be carried out.
        /// </summary>
        public bool Sunday { get; set; }
        /// <summary>
        /// Same meaning as Sunday. Each flag marks one weekday for Weekly schedules.
        /// </summary>
        public bool Monday { get; set; }
        public bool Tuesday { get; set; }
        public bool Wednesday { get; set; }
        public bool Thursday { get; set; }
        public bool Friday { get; set; }
        public bool Saturday { get; set; }

        /// <summary>
        /// If the <see cref="ScheduleKind" /> is of <see cref="ScheduleKind.Monthly" /> or of <see cref="ScheduleKind.Yearly" />, this is
        /// the day in which the schedule will be executed.
        /// </summary>
        public int DayOfMonth { get; set; }
    }
}
