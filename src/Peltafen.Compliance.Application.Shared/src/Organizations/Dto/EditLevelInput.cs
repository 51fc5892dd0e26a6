/*
 * Input of CreateOrUpdateLevel: a level's name and description with optional id and flags.
 */
namespace Peltafen.Compliance.Organizations.Dto
{
    public class EditLevelInput
    {
        public long? Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public bool? UseAsDefaultInNewTenants { get; set; }

        public bool? Erasable { get; set; }
    }
}
