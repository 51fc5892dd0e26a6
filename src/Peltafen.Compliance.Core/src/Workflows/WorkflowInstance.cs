/*
 * Maps a workflow instance row with its own creation and closure columns instead of ABP auditing,
 * and links to the creating and closing users through two optional foreign keys.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.Workflows
{
    /// <summary>
    /// A running workflow: the definition it was started with (serialized, so later edits of the
    /// definition do not change it), the event that started it and its closure.
    /// </summary>
    [Table("WorkflowInstance", Schema = "Workflows")]
    public class WorkflowInstance : Entity<string>, IMustHaveTenant
    {
        [Key]
        [MaxLength(50)]
        public override string Id { get; set; }

        public int TenantId { get; set; }

        /// <summary>
        /// NOT NULL with no length, so the column is unbounded and can hold the whole serialized
        /// definition.
        /// </summary>
        [Required]
        public string SerializedDefinition { get; set; }

        public string EventId { get; set; }

        [MaxLength(256)]
        public string EventName { get; set; }

        public string EventType { get; set; }

        public string EventSource { get; set; }

        public DateTime? EventExpirationDate { get; set; }

        public long? OUTreatmentId { get; set; }

        public long? AssignedUserId { get; set; }

        public long? PersonId { get; set; }

        public string TreatmentEndpoint { get; set; }

        public string ViewEndpoint { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public long? CreatedByUserId { get; set; }

        public DateTime? ClosedOnUtc { get; set; }

        public long? ClosedByUserId { get; set; }

        public bool ForcedClosure { get; set; }

        public string ForcedClosureReason { get; set; }

        /// <summary>
        /// Both user links sit on nullable keys, so they are optional, and EF's default on a user's
        /// delete sets the key to null on tracked instances.
        /// </summary>
        [ForeignKey(nameof(CreatedByUserId))]
        public User CreatedByUser { get; set; }

        [ForeignKey(nameof(ClosedByUserId))]
        public User ClosedByUser { get; set; }
    }
}
