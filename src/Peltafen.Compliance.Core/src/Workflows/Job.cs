/*
 * Maps a workflow job to Workflows.Job. The row links the job to its instance, step and
 * organization unit, and records its state, priority, timing fields and the users involved. Every
 * user, unit and instance reference has an explicit ForeignKey navigation. Job derives from plain
 * Entity, so none of its dates or user ids are filled in by ABP auditing.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Organizations;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.Workflows
{
    /// <summary>
    /// One work packet of a workflow instance, on one step, assigned to an organization unit (and
    /// maybe to a user or its manager). Treated jobs stay as the instance's history; PrevJobId
    /// links each job to the one it came from.
    /// </summary>
    [Table("Job", Schema = "Workflows")]
    public class Job : Entity<string>, IMustHaveTenant
    {
        [Key]
        [MaxLength(50)]
        public override string Id { get; set; }

        public int TenantId { get; set; }

        [Required]
        [MaxLength(50)]
        public string InstanceId { get; set; }

        [MaxLength(50)]
        public string PrevJobId { get; set; }

        /// <summary>
        /// Non-nullable, so every job belongs to an organization unit, whether or not a user is
        /// also set.
        /// </summary>
        public long AssignedOUId { get; set; }

        public bool AssignedToManager { get; set; }

        /// <summary>
        /// AssigneeUserId and AssignedUserId are separate columns with their own navigations;
        /// nothing in this class ties one to the other.
        /// </summary>
        public long? AssigneeUserId { get; set; }

        public long? AssignedUserId { get; set; }

        /// <summary>
        /// Typed nvarchar(32), so whatever stored form JobState takes must fit in 32 characters.
        /// </summary>
        [Column(TypeName = "nvarchar(32)")]
        public JobState State { get; set; }

        public JobPriority Priority { get; set; }

        /// <summary>
        /// Set by callers, since Entity&lt;string&gt; carries no creation time that ABP would fill.
        /// </summary>
        public DateTime CreatedOnUtc { get; set; }

        public long? CreatedByUserId { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public bool Returned { get; set; }

        public DateTime? PosponedTo { get; set; }

        public DateTime? TreatedOnUtc { get; set; }

        public long? TreatedByUserId { get; set; }

        public string Comment { get; set; }

        [Required]
        [MaxLength(50)]
        public string StepId { get; set; }

        public DateTime? TakenAtUtc { get; set; }

        public long? TakenByUserId { get; set; }

        /// <summary>
        /// With five User navigations, the ForeignKey attributes fix which id column backs each
        /// one, rather than leaving that to convention.
        /// </summary>
        [ForeignKey(nameof(InstanceId))]
        public WorkflowInstance Instance { get; set; }

        [ForeignKey(nameof(AssignedOUId))]
        public OrganizationUnit AssignedOU { get; set; }

        [ForeignKey(nameof(AssigneeUserId))]
        public User AssigneeUser { get; set; }

        [ForeignKey(nameof(AssignedUserId))]
        public User AssignedUser { get; set; }

        [ForeignKey(nameof(CreatedByUserId))]
        public User CreatedByUser { get; set; }

        [ForeignKey(nameof(TreatedByUserId))]
        public User TreatedByUser { get; set; }

        [ForeignKey(nameof(TakenByUserId))]
        public User TakenByUser { get; set; }
    }
}
