/*
 * Input for creating a country: Name is required and at most 256 characters, and SwiftCode is
 * optional and at most 32.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Parameterization.Dto.Geo
{
    public class CreateCountryInput
    {
        [Required]
        [StringLength(256)]
        public string Name { get; set; }

        [StringLength(32)]
        public string SwiftCode { get; set; }
    }
}
