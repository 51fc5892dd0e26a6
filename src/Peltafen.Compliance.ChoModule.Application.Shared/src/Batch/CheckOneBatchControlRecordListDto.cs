/*
 * Flat row for listing executions of a batch control. It keeps the state, timing and counters of
 * the full record, but replaces the nested config with ControlName and leaves out ExecutionId,
 * CreatedOnUtc and FailureReason.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Agent;

#nullable disable
namespace Peltafen.Compliance.ChoModule.Batch;

public class CheckOneBatchControlRecordListDto : EntityDto<long>
{
    public long ControlId { get; set; }
    public ProcessState State { get; set; }
    public long? CreatedBy { get; set; }
    public DateTime StartedOnUtc { get; set; }
    public DateTime? EnddedAtUtc { get; set; }
    public int TotalPeople { get; set; }
    public int TotalEvaluatedPeople { get; set; }
    public int TotalSkippedPeople { get; set; }
    public int TotalErrorsPeople { get; set; }
    public string ControlName { get; set; }
}
