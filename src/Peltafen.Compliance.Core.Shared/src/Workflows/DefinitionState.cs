namespace Peltafen.Compliance.Workflows
{
    /// <summary>
    /// State of a workflow definition: a draft until it is approved (published), after which it
    /// can be started.
    /// </summary>
    public enum DefinitionState
    {
        Draft = 0,
        Approved = 1,
        Active = Approved,
        Publish = Approved
    }
}
