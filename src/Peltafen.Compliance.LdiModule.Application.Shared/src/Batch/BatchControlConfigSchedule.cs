/*
 * Schedule settings of a batch control, implementing ISchedule: an active flag, a kind, a time of
 * day with a time zone offset, one flag per weekday and a day of month.
 */
using Peltafen.Compliance.Agent;

namespace Peltafen.Compliance.LdiModule.Batch
{
    public class BatchControlConfigSchedule : ISchedule
    {
        public bool IsActive { get; set; }

        public ScheduleKind ScheduleKind { get; set; }

        public int Hour { get; set; }

        public int Minute { get; set; }

        public int TimeZoneOffset { get; set; }

        public bool Sunday { get; set; }

        public bool Monday { get; set; }

        public bool Tuesday { get; set; }

        public bool Wednesday { get; set; }

        public bool Thursday { get; set; }

        public bool Friday { get; set; }

        public bool Saturday { get; set; }

        public int DayOfMonth { get; set; }
    }
}
