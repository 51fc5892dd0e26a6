/*
 * Input for creating a state: Name is required and at most 256 characters, plus the int CountryId
 * of its country.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Parameterization.Dto.Geo
{
    public class CreateStateInput
    {
        [Required]
        [StringLength(256)]
        public string Name { get; set; }
        public int CountryId { get; set; }
    }
}
