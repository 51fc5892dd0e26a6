/*
 * Input carrying a Name of at most 128 characters, a CountryId and a ParameterName, each marked
 * required.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Parameterization
{
    public class ParameterCreatorInput
    {
        [Required]
        [StringLength(128)]
        public string Name { get; set; }

        [Required]
        public int CountryId { get; set; }

        [Required]
        public string ParameterName { get; set; }
    }
}
