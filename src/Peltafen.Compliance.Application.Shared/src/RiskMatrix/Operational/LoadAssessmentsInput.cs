/*
 * Identifies a matrix and an entity by long id for loading assessments.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.RiskMatrix.Operational
{
    public class LoadAssessmentsInput
    {
        [Required]
        public long MatrixId { get; set; }

        [Required]
        public long EntityId { get; set; }
    }
}
