namespace Peltafen.Compliance.Organizations.Dto
{
    /// <summary>
    /// Adds users to an organization unit; Positions[i] is the position of UserIds[i].
    /// </summary>
    public class UsersToOrganizationUnitInput
    {
        public long[] UserIds { get; set; }

        public long[] Positions { get; set; }

        public long OrganizationUnitId { get; set; }
    }
}
