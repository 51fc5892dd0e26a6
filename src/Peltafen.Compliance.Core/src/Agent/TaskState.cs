namespace Peltafen.Compliance.Agent
{
    /// <summary>
    /// State of a background task run as the task status log records it (by member name). The
    /// jobs of each module use the members that fit their own life cycle.
    /// </summary>
    public enum TaskState
    {
        New = 0,
        Queued = 1,
        Enqueued = 2,
        Executing = 3,
        InProgress = 4,
        Success = 5,
        Succeeded = 6,
        Succedded = 7,
        Ok = 8,
        Complete = 9,
        Completed = 10,
        Finished = 11,
        Warning = 12,
        Error = 13,
        Failed = 14,
        Cancelled = 15,
        Canceled = 16,
        Expired = 17
    }
}
