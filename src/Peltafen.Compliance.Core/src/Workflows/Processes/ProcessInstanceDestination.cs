using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities.Auditing;
using Abp.Organizations;

namespace Peltafen.Compliance.Workflows.Processes
{
    /// <summary>
    /// Where a process instance was sent through one of its flows: from a source unit to the
    /// destination users, with its status ("Pending", "Accepted", ...) and re-verifications.
    /// </summary>
    [Table("ProcessInstanceDestination", Schema = "Processes")]
    public class ProcessInstanceDestination : CreationAuditedEntity<long>
    {
        public long ProcessInstanceId { get; set; }

        public ProcessInstance ProcessInstance { get; set; }

        public long? ProcessFlowId { get; set; }

        public ProcessFlow ProcessFlow { get; set; }

        public long? SourceOUId { get; set; }

        [ForeignKey(nameof(SourceOUId))]
        public OrganizationUnit SourceOU { get; set; }

        [MaxLength(32)]
        public string Status { get; set; }

        public int ReverifyCount { get; set; }

        public bool IsReverified { get; set; }

        public ICollection<ProcessInstanceDestinationUser> DestinationUsers { get; set; }

        public ICollection<ProcessInstanceDestinationUserOpened> ProcessInstanceDestinationUserOpeneds { get; set; }
    }
}
