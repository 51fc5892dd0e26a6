/*
 * Stores a control of the RO module in the module's Control table under a string key, with full
 * auditing. It ties a responsible organization unit, two descriptive classifications, a frequency,
 * an execution state and a workflow definition to the risks listed in RelatedRisks.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities.Auditing;
using Abp.Organizations;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// A control that mitigates the risks it is related to; its executions are RoControlEjecucion.
    /// </summary>
    [Table("Control", Schema = Consts.SchemaName)]
    public class RoControl : FullAuditedEntity<string>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        [MaxLength(256)]
        public string Name { get; set; }

        public string Documentation { get; set; }

        /// <summary>
        /// Optional key for ResponsibleOU. When it is null, the control has no responsible unit.
        /// </summary>
        public long? ResponsibleOUId { get; set; }

        /// <summary>
        /// TipoMitiganteId and TipoMotivoFactorId both point to Descriptive rows, reached through
        /// the navigations below.
        /// </summary>
        public long? TipoMitiganteId { get; set; }

        public long? TipoMotivoFactorId { get; set; }

        /// <summary>
        /// A nullable integer; nothing here sets a unit or a range for it.
        /// </summary>
        public int? Frecuencia { get; set; }

        [Required]
        public RoControlEjecucionState EjecucionState { get; set; }

        [MaxLength(50)]
        public string WorkflowDefinitionId { get; set; }

        #region FK

        public OrganizationUnit ResponsibleOU { get; set; }

        public Descriptive TipoMitigante { get; set; }

        public Descriptive TipoMotivoFactor { get; set; }

        /// <summary>
        /// Holds RoRelationControlRisk join rows, each pairing this control's Id with one RiskId.
        /// </summary>
        public ICollection<RoRelationControlRisk> RelatedRisks { get; set; }

        #endregion FK
    }
}
