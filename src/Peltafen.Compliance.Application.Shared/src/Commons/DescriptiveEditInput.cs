/*
 * Input for saving a descriptive table entry, with PartitionKey and Description required and
 * limited by data annotations.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Commons
{
    public class DescriptiveEditInput
    {
        public long? Id { get; set; }

        [Required]
        [MaxLength(128)]
        public string PartitionKey { get; set; }

        [Required]
        [MaxLength(256)]
        public string Description { get; set; }

        public int RiskLevel { get; set; }
    }
}
