namespace Peltafen.Compliance.Agent
{
    /// <summary>
    /// ScheduleBase repeats these members and their comments, so edits here belong there too.
    /// </summary>
    public interface ISchedule
    {
        /// <summary>
        /// When this instance is inactive, schedule shall not be used.
        /// </summary>
        bool IsActive { get; set; }

        /// <summary>
        /// Defines frequency.
        /// </summary>
        ScheduleKind ScheduleKind { get; set; }

        /// <summary>
        /// Plain ints. No range is enforced on Hour or Minute at this level.
        /// </summary>
        int Hour { get; set; }
        int Minute { get; set; }

        /// <summary>
        /// Time zone (minutes from UTC).
        /// </summary>
        int TimeZoneOffset { get; set; }

        /// <summary>
        /// If the <see cref="ScheduleKind"/> is of <see cref="ScheduleKind.Weekly"/>, this is days on which the schedule will be carried out.
        /// </summary>
        bool Sunday { get; set; }
        /// <summary>
        /// Each weekday flag works like Sunday. Any number of them may be true at once.
        /// </summary>
        bool Monday { get; set; }
        bool Tuesday { get; set; }
        bool Wednesday { get; set; }
        bool Thursday { get; set; }
        bool Friday { get; set; }
        bool Saturday { get; set; }

        /// <summary>
        /// If the <see cref="ScheduleKind"/> is of <see cref="ScheduleKind.Monthly"/> or of <see cref="ScheduleKind.Yearly"/>, this is 
        /// the day in which the schedule will be executed.
        /// </summary>
        int DayOfMonth { get; set; }
    }
}
