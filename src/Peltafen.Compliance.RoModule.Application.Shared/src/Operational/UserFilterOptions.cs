namespace Peltafen.Compliance.RoModule.Operational
{
    /// <summary>
    /// Whose pending tasks a list shows: all, those assigned to the current user, or those
    /// assigned to one of the current user's organization units.
    /// </summary>
    public enum UserFilterOptions
    {
        All,

        PendingWithUserIdAssigned,

        PendingWithRoleIdAssigned,

        AssignedToUserOnly = PendingWithUserIdAssigned,
    }
}
