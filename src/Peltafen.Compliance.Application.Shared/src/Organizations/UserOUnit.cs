namespace Peltafen.Compliance.Organizations
{
    /// <summary>
    /// An organization unit the session user belongs to or leads.
    /// </summary>
    public class UserOUnit
    {
        public UserOUnit(long organizationUnitId, string displayName)
        {
            OrganizationUnitId = organizationUnitId;
            DisplayName = displayName;
        }

        public long OrganizationUnitId { get; set; }

        public string DisplayName { get; set; }

        public bool IsLeader { get; set; }
    }
}
