/*
 * Input for creating a city: Name is required and at most 256 characters, ZipCode is optional and
 * at most 32, plus a StateId.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Parameterization.Dto.Geo
{
    public class CreateCityInput
    {
        [Required]
        [StringLength(256)]
        public string Name { get; set; }

        [StringLength(32)]
        public string ZipCode { get; set; }

        public int StateId { get; set; }
    }
}
