using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.People.DueDilligence
{
    /// <summary>
    /// One move of a due dilligence process from a state to the next, with its comment.
    /// </summary>
    [Table("DueDilligenceProcessStep", Schema = "People")]
    public class DueDilligenceProcessStep : CreationAuditedEntity<long>, IMustHaveTenant
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long DueDilligenceProcessId { get; set; }

        public DueDilligenceProcessState PrevState { get; set; }

        public DueDilligenceProcessState NextState { get; set; }

        public string Comment { get; set; }
    }
}
