namespace Peltafen.Compliance.Workflows
{
    /// <summary>
    /// State of a workflow job. The workflow service and the workflow manager name the same
    /// states differently, so the second names stand for the same values.
    /// </summary>
    public enum JobState
    {
        New = 0,
        WaitingCommitment = New,
        Pending = 1,
        InProgress = 2,
        Posponed = 3,
        PostPoned = Posponed,
        Completed = 4,
        Closed = Completed
    }
}
