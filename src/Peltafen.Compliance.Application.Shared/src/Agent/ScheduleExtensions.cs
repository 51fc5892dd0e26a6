using System.Collections.Generic;

namespace Peltafen.Compliance.Agent
{
    public static class ScheduleExtensions
    {
        /// <summary>
        /// The cron expression (minute hour day-of-month month day-of-week, UTC) of a schedule. The
        /// time is the schedule's hour and minute plus its TimeZoneOffset in minutes, taken within
        /// one day, as DataCaptureApplicationService computes the next run. A monthly schedule with
        /// DayOfMonth -1 runs on the last day of the month; a yearly one on DayOfMonth of January.
        /// </summary>
        public static string ToCronExpression(this ISchedule schedule)
        {
            const int MinutesPerDay = 24 * 60;
            var time = ((schedule.Hour * 60 + schedule.Minute + schedule.TimeZoneOffset) % MinutesPerDay + MinutesPerDay) % MinutesPerDay;
            var minute = time % 60;
            var hour = time / 60;
            var dayOfMonth = schedule.DayOfMonth == -1 ? "L" : (schedule.DayOfMonth > 0 ? schedule.DayOfMonth.ToString() : "1");

            switch (schedule.ScheduleKind)
            {
                case ScheduleKind.Weekly:
                    var days = new List<string>(7);
                    var flags = new[] { schedule.Sunday, schedule.Monday, schedule.Tuesday, schedule.Wednesday, schedule.Thursday, schedule.Friday, schedule.Saturday };
                    for (var i = 0; i < flags.Length; i++)
                    {
                        if (flags[i])
                        {
                            days.Add(i.ToString());
                        }
                    }
                    return $"{minute} {hour} * * {(days.Count == 0 ? "*" : string.Join(",", days))}";
                case ScheduleKind.Monthly:
                    return $"{minute} {hour} {dayOfMonth} * *";
                case ScheduleKind.Yearly:
                    return $"{minute} {hour} {dayOfMonth} 1 *";
                default:
                    return $"{minute} {hour} * * *";
            }
        }
    }
}
