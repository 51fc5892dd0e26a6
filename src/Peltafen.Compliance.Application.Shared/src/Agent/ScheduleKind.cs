namespace Peltafen.Compliance.Agent
{
    /// <summary>
    /// How often a schedule runs. The *Schedule names are those the data capture service uses
    /// for the same kinds.
    /// </summary>
    public enum ScheduleKind
    {
        Daily = 0,
        DailySchedule = Daily,
        Weekly = 1,
        WeeklySchedule = Weekly,
        Monthly = 2,
        MonthlySchedule = Monthly,
        Yearly = 3
    }
}
