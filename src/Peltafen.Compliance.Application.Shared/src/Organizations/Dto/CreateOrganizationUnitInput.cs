/*
 * A new unit's display name and optional parent id (null: no parent).
 */
namespace Peltafen.Compliance.Organizations.Dto
{
    public class CreateOrganizationUnitInput
    {
        public long? ParentId { get; set; }

        public string DisplayName { get; set; }
    }
}
