/*
 * Input for saving a Provincia; Name is required and at most 128 characters, and PaisId is not
 * nullable.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Commons
{
    public class ProvinciaEditInput
    {
        public long? Id { get; set; }

        public long PaisId { get; set; }

        [Required]
        [MaxLength(128)]
        public string Name { get; set; }

        public int RiskLevel { get; set; }
    }
}
