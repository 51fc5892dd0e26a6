namespace Peltafen.Compliance.Workflows
{
    /// <summary>
    /// Priority of a workflow job; jobs are listed by it, highest first.
    /// </summary>
    public enum JobPriority
    {
        Low = 0,
        Normal = 1,
        High = 2
    }
}
