/*
 * Maps one execution of a batch control to the Ldi schema, with its state, timestamps, counts of
 * people and a failure reason. The unique index on ExecutionId, ControlId and TenantId allows a
 * single row per execution of a control in a tenant.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Peltafen.Compliance.Agent;

namespace Peltafen.Compliance.LdiModule.Batch;

[Table("BatchControlRecord", Schema = "Ldi")]
[Microsoft.EntityFrameworkCore.Index(nameof(ExecutionId), nameof(ControlId), nameof(TenantId), IsUnique = true, Name = "UK_BatchControlRecord_1")]
public class BatchControlRecord : Entity<long>
{
	[Required]
	[MaxLength(128)]
	public string ExecutionId { get; set; }

	[Required]
	public long ControlId { get; set; }

	[Required]
	public int TenantId { get; set; }

	public string SerializedSearchConfiguration { get; set; }

	/// <summary>
	/// The nvarchar column type makes EF Core store the ProcessState value as its name, so every
	/// member name must fit in 24 characters.
	/// </summary>
	[Required]
	[Column(TypeName = "nvarchar(24)")]
	public ProcessState State { get; set; }

	/// <summary>
	/// Validation rejects zero or a negative id, while a null CreatedBy passes.
	/// </summary>
	[Range(1, Int64.MaxValue)]
	public long? CreatedBy { get; set; }

	[Required]
	public DateTime CreatedOnUtc { get; set; }

	public DateTime? StartedOnUtc { get; set; }

	public DateTime? EnddedAtUtc { get; set; }

	public DateTime? FechaNovedad { get; set; }

	[Required]
	public int TotalPeople { get; set; }

	[Required]
	public int TotalEvaluatedPeople { get; set; }

	[Required]
	public int TotalSkippedPeople { get; set; }

	public string FailureReason { get; set; }

	public BatchControlConfig Control { get; set; }
}
