using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.People.DueDilligence
{
    /// <summary>
    /// A due dilligence process of an entity (OriginKind, e.g. a supplier): its current state
    /// and the steps that led to it.
    /// </summary>
    [Table("DueDilligenceProcess", Schema = "People")]
    public class DueDilligenceProcess : AuditedEntity<long>, IMustHaveTenant
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        [MaxLength(64)]
        public string OriginKind { get; set; }

        public DueDilligenceProcessState CurrentState { get; set; }

        public DateTime? CurrentStateExpiration { get; set; }

        public ICollection<DueDilligenceProcessStep> Steps { get; set; }
    }
}
