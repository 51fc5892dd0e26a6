/*
 * One execution of a batch control: its identity and search settings, its audit times and state,
 * and the counts and failure reason it produced.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Agent;

namespace Peltafen.Compliance.LdiModule.Batch
{
    public class BatchControlRecordDto : EntityDto<long>
    {
        // General data
        public string ExecutionId { get; set; }

        public BatchControlConfigDto Control { get; set; }

        public long ControlId { get; set; }

        public BatchSearchConfiguration SearchConfiguration { get; set; }

        // Execution Audit

        public ProcessState State { get; set; }

        public long? CreatedBy { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public DateTime StartedOnUtc { get; set; }

        /// <summary>
        /// The end time is nullable, so a record can exist before its end is set; StartedOnUtc
        /// always has a value.
        /// </summary>
        public DateTime? EnddedAtUtc { get; set; }

        // Execution Result

        public DateTime? FechaNovedad { get; set; }

        public int TotalPeople { get; set; }

        /// <summary>
        /// Evaluated and skipped people are counted separately from TotalPeople.
        /// </summary>
        public int TotalEvaluatedPeople { get; set; }

        public int TotalSkippedPeople { get; set; }

        public string FailureReason { get; set; }
    }
}
