/*
 * One control-to-risk link in an edit: the link's own Id when it exists, the risk key and a
 * deletion flag.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.RoModule.Parametrization
{
    public class RoRelationControlRiskEditInput
    {
        public long? Id { get; set; }
        [Required]
        [MaxLength(50)]
        public string RiskId { get; set; }
        public bool IsDeleted { get; set; }
    }
}
