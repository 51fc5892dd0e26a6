/*
 * Edit input for a batch configuration: a Name of at most 50 characters, a matrix id, a
 * SegmentName of at most 128 characters, the two behaviour flags, and a schedule given as an
 * object or as serialized text.
 */
using System.ComponentModel.DataAnnotations;
using Peltafen.Compliance.Agent;

namespace Peltafen.Compliance.RiskMatrix.Parametrization
{
    public class RiskAssessmentBatchConfigEditInput
    {
        public long? Id { get; set; }

        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        [Required]
        public long MatrixId { get; set; }

        [Required]
        [MaxLength(128)]
        public string SegmentName { get; set; }

        public ScheduleBase ScheduleConfiguration { get; set; }

        [Required]
        public bool ModifiedEntitiesOnly { get; set; }

        [Required]
        public bool NotRegisterIfEqualsToLast { get; set; }

        public string SerializedScheduleConfiguration { get; set; }
    }
}
