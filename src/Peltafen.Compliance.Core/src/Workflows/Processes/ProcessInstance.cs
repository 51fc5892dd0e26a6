/*
 * Maps one run of a process to Processes.ProcessInstance. A run is tied to its Process and to an
 * entity named by EntityGroup and EntityGuid, with its JSON, a status and the destinations it was
 * sent to. CreationAuditedEntity<long, User> records its creation time and creator.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.Workflows.Processes
{
    /// <summary>
    /// A run of a process on one entity (EntityGroup/EntityGuid, with its JSON), sent to
    /// destinations.
    /// </summary>
    [Table("ProcessInstance", Schema = "Processes")]
    public class ProcessInstance : CreationAuditedEntity<long, User>, IMayHaveTenant
    {
        /// <summary>
        /// Nullable through IMayHaveTenant, so a run can belong to no tenant.
        /// </summary>
        public int? TenantId { get; set; }

        public long ProcessId { get; set; }

        public Process Process { get; set; }

        [MaxLength(128)]
        public string EntityGroup { get; set; }

        [MaxLength(64)]
        public string EntityGuid { get; set; }

        public string EntityJson { get; set; }

        /// <summary>
        /// Free text up to 32 characters; this class constrains its values no further.
        /// </summary>
        [MaxLength(32)]
        public string Status { get; set; }

        public ICollection<ProcessInstanceDestination> ProcessInstanceDestinations { get; set; }
    }
}
