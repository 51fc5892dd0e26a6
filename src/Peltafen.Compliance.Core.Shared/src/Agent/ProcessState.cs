namespace Peltafen.Compliance.Agent
{
    /// <summary>
    /// State of a background process run (batch controls, risk assessments, maintenance, Cho batch
    /// evaluations); each job uses the members that fit its own life cycle.
    /// </summary>
    public enum ProcessState
    {
        Pending = 0,
        Scheduled = 1,
        Queued = 2,
        Started = 3,
        Running = 4,
        InProgress = 5,
        Processing = 6,
        Executing = 7,
        Completed = 8,
        Successful = 9,
        Failed = 10,
        Error = 11,
        Errors = 12,
        Aborted = 13
    }
}
