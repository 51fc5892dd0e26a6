/*
 * Entity in Cho.CheckOneBatchControlRecord for one run of a batch control. The unique index on
 * ExecutionId, ControlId and TenantId allows a single record per execution for each control and
 * tenant. Control navigates to the configuration through ControlId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Peltafen.Compliance.Agent;

namespace Peltafen.Compliance.ChoModule.Batch
{
    /// <summary>
    /// One record per execution of a batch control, with its state, timing and people totals.
    /// </summary>
    [Table("CheckOneBatchControlRecord", Schema = "Cho")]
    [Microsoft.EntityFrameworkCore.Index(nameof(ExecutionId), nameof(ControlId), nameof(TenantId), IsUnique = true, Name = "UK_CheckOneBatchControlRecord_1")]
    public class CheckOneBatchControlRecord : Entity<long>
    {
        [Required]
        [MaxLength(128)]
        public string ExecutionId { get; set; }

        [Required]
        public long ControlId { get; set; }

        [Required]
        public int TenantId { get; set; }

        [Required]
        public ProcessState State { get; set; }

        public long? CreatedBy { get; set; }

        [Required]
        public DateTime CreatedOnUtc { get; set; }

        [Required]
        public DateTime StartedOnUtc { get; set; }

        /// <summary>
        /// Nullable, unlike the creation and start times, which are required.
        /// </summary>
        public DateTime? EnddedAtUtc { get; set; }

        /// <summary>
        /// The evaluated, skipped and error counts are stored beside TotalPeople. Nothing in the
        /// entity ties them to a sum.
        /// </summary>
        [Required]
        public int TotalPeople { get; set; }

        [Required]
        public int TotalEvaluatedPeople { get; set; }

        [Required]
        public int TotalSkippedPeople { get; set; }

        [Required]
        public int TotalErrorsPeople { get; set; }

        /// <summary>
        /// No MaxLength, so the reason text is unbounded.
        /// </summary>
        public string FailureReason { get; set; }

        public CheckOneBatchControlConfig Control { get; set; }
    }
}
