/*
 * Maps process instance destinations to their users in table
 * Processes.ProcessInstanceDestinationUser, one row per destination and user.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Workflows.Processes
{
    /// <summary>
    /// A user a process instance destination is for.
    /// </summary>
    [Table("ProcessInstanceDestinationUser", Schema = "Processes")]
    public class ProcessInstanceDestinationUser : Entity<long>
    {
        public long ProcessInstanceDestinationId { get; set; }

        public ProcessInstanceDestination ProcessInstanceDestination { get; set; }

        /// <summary>
        /// ProcessParticipantPermission matches this id against active users with a given user
        /// name.
        /// </summary>
        public long DestinationUserId { get; set; }
    }
}
