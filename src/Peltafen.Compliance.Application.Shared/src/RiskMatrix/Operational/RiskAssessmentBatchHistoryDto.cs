/*
 * Records one batch execution: its execution id, the batch it ran, the process state, optional UTC
 * start and end times, counts of total and evaluated items, and any failure reason.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Agent;

namespace Peltafen.Compliance.RiskMatrix.Operational
{
    public class RiskAssessmentBatchHistoryDto : CreationAuditedEntityDto<long>
    {
        public string ExecutionId { get; set; }
        public long AssessmentBatchId { get; set; }
        public ProcessState ProcessState { get; set; }
        public DateTime? StartedOnUtc { get; set; }
        public DateTime? EndedAtUtc { get; set; }
        public int Total { get; set; }
        public int Evaluated { get; set; }
        public string FailureReason { get; set; }
    }
}
