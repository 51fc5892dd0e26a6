using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Parameterization.Dto.Geo
{
    /// <summary>
    /// Input for updating a city; Id must be at least 1, and the other fields have no validation
    /// attributes.
    /// </summary>
    public class UpdateCityInput
    {
        [Range(1, int.MaxValue)]
        public int Id { get; set; }

        public string Name { get; set; }
        public string ZipCode { get; set; }
        public int StateId { get; set; }
    }
}
