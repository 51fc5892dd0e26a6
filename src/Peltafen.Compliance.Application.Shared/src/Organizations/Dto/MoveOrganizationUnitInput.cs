namespace Peltafen.Compliance.Organizations.Dto
{
    /// <summary>
    /// Moves an organization unit under another one (or to the root when NewParentId is null).
    /// </summary>
    public class MoveOrganizationUnitInput
    {
        public long Id { get; set; }

        public long? NewParentId { get; set; }
    }
}
