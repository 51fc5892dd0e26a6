/*
 * Maps one run of a risk assessment batch to RM.RiskAssessmentBatchHistory. A run is identified by
 * ExecutionId and linked to its batch by AssessmentBatchId. It records its ProcessState, start and
 * end times, the entities to evaluate and evaluated, and a failure reason.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Agent;

namespace Peltafen.Compliance.RiskMatrix.Operational
{
    /// <summary>
    /// One run (ExecutionId) of a risk assessment batch: its state, times and counters.
    /// </summary>
    [Table("RiskAssessmentBatchHistory", Schema = "RM")]
    public class RiskAssessmentBatchHistory : CreationAuditedEntity<long>, IMustHaveTenant
    {
        public int TenantId { get; set; }

        [Required]
        [MaxLength(128)]
        public string ExecutionId { get; set; }

        public long AssessmentBatchId { get; set; }

        public ProcessState ProcessState { get; set; }

        /// <summary>
        /// Both times are nullable, so a run can be recorded before it starts and before it ends.
        /// </summary>
        public DateTime? StartedOnUtc { get; set; }

        public DateTime? EndedAtUtc { get; set; }

        public int Total { get; set; }

        /// <summary>
        /// Progress counter measured against Total; this class does not keep it within Total.
        /// </summary>
        public int Evaluated { get; set; }

        public string FailureReason { get; set; }
    }
}
