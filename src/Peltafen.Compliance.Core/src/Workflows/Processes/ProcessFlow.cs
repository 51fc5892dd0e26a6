using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Workflows.Processes
{
    /// <summary>
    /// A flow of a process from a source organization unit, taken when its Condition
    /// ("EntityGroup/EntityGuid") matches; a flow may be overwritten by another
    /// (OverWriteByProcessFlowId), whose destination then handles it.
    /// </summary>
    [Table("ProcessFlow", Schema = "Processes")]
    public class ProcessFlow : Entity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public long ProcessId { get; set; }

        [MaxLength(512)]
        public string Condition { get; set; }

        public long? SourceOUId { get; set; }

        public long? OverWriteByProcessFlowId { get; set; }

        public bool IsOverwrittenDestinationHandler { get; set; }
    }
}
