namespace Peltafen.Compliance.Workflows
{
    /// <summary>
    /// How the jobs of a step are assigned. The workflow service and the workflow manager name
    /// the same options differently, so the second names stand for the same values.
    /// </summary>
    public enum JobAssignOption
    {
        None = 0,
        ManagerAssign = 1,
        Manager = ManagerAssign,
        ManagerOnly = ManagerAssign,
        ManualByUser = 2,
        User = ManualByUser,
        SameOU = 3,
        OthersInOU = 4
    }
}
