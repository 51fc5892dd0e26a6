/*
 * Tracks one person within a batch control: when they were last checked, against which
 * FechaNovedad, the resulting state and the latest evaluation.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.LdiModule.Evaluations;

namespace Peltafen.Compliance.LdiModule.Batch
{
    public class PersonControlRecordDto : EntityDto<long>
    {
        public long PersonId { get; set; }

        public BatchControlConfigDto Control { get; set; }

        public long ControlId { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        /// <summary>
        /// ControlState aliases share values, so SkippedPersonNotModified arrives here as
        /// SkippedNotModified.
        /// </summary>
        public ControlState State { get; set; }
        
        public EvaluationDto LastEvaluation { get; set; }
        
        public long LastEvaluationId { get; set; }
        
        public string LastExecutionId { get; set; }

        public DateTime LastCheckedOnUtc { get; set; }
        
        public DateTime CheckedOnFechaNovedad { get; set; }
    }
}
