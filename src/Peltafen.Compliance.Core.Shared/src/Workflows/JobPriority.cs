namespace Peltafen.Compliance.Workflows
{
    /// <summary>
    /// Priority of a workflow job; jobs are listed by it, highest first.
    /// </summary>
    public enum JobPriority
    {
    }
}
