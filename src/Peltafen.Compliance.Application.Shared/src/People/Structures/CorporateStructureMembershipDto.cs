/*
 * Pairs a related person with the corporate structure links that person appears in.
 */
namespace Peltafen.Compliance.People.Structures
{
    public class CorporateStructureMembershipDto
    {
        public PersonDto2 RelatedPerson { get; set; }

        public CorporateStructureDto[] PersonMemberships { get; set; }
    }
}
