/*
 * Payload to save a control. Length limits on the keys and name are enforced by annotations, and
 * the payload includes a list of changes to risk links.
 */
using System.ComponentModel.DataAnnotations;
using Peltafen.Compliance.Organizations.Dto;
using Peltafen.Compliance.RoModule.Operational;

namespace Peltafen.Compliance.RoModule.Parametrization
{
    public class RoControlEditInput
    {
        /// <summary>
        /// Has no Required attribute, so the payload may omit the Id. The limit of 50 matches the
        /// other key fields.
        /// </summary>
        [MaxLength(50)]
        public string Id { get; set; }

        [Required]
        [MaxLength(256)]
        public string Name { get; set; }

        public string Documentation { get; set; }
        public long? ResponsibleOUId { get; set; } // external
        public long? TipoMitiganteId { get; set; } // external
        public long? TipoMotivoFactorId { get; set; } // external
        public int? Frecuencia { get; set; }

        [Required]
        public RoControlEjecucionState EjecucionState { get; set; }
        public OrganizationUnitDto ResponsibleOU { get; set; } // external

        [MaxLength(50)]
        public string WorkflowDefinitionId { get; set; }
        /// <summary>
        /// Each entry describes one control-to-risk link: its optional Id, the risk key and an
        /// IsDeleted flag.
        /// </summary>
        public RoRelationControlRiskEditInput[] RelatedRisks { get; set; }
    }
}
