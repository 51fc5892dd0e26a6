/*
 * Describes one execution of a batch control: state, creation, start and end times, per-person
 * counters and a failure reason. The control is carried both as a nested config and as an id.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Agent;

#nullable disable
namespace Peltafen.Compliance.ChoModule.Batch;

public class CheckOneBatchControlRecordDto : EntityDto<long>
{
    public string ExecutionId { get; set; }
    public CheckOneBatchControlConfigDto Control { get; set; }
    public long ControlId { get; set; }
    public ProcessState State { get; set; }
    public long? CreatedBy { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime StartedOnUtc { get; set; }
    /// <summary>
    /// Nullable, unlike the start time, so a record can exist with no end time.
    /// </summary>
    public DateTime? EnddedAtUtc { get; set; }
    public int TotalPeople { get; set; }
    public int TotalEvaluatedPeople { get; set; }
    public int TotalSkippedPeople { get; set; }
    public int TotalErrorsPeople { get; set; }
    public string FailureReason { get; set; }
}
