using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.Agent
{
    /// <summary>
    /// One run of a background task of a tenant: who launched it, its state (stored by name), its
    /// status text and times, and whether it may be or was asked to be cancelled.
    /// </summary>
    [Table("TaskStatus", Schema = "Agent")]
    public class TaskStatus : Entity<string>, IMustHaveTenant
    {
        [Key]
        [MaxLength(128)]
        public override string Id { get; set; }

        public int TenantId { get; set; }

        [Required]
        [MaxLength(128)]
        public string TaskName { get; set; }

        [Required]
        [MaxLength(512)]
        public string TaskFriendlyName { get; set; }

        public long UserId { get; set; }

        [ForeignKey(nameof(UserId))]
        public User User { get; set; }

        [Required]
        [MaxLength(32)]
        public TaskState State { get; set; }

        [MaxLength(512)]
        public string StatusText { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public DateTime? StartedOnUtc { get; set; }

        public DateTime? EnddedOnUtc { get; set; }

        public bool Cancellable { get; set; }

        public bool CancellationRequested { get; set; }

        [MaxLength(128)]
        public string JobId { get; set; }
    }
}
