/*
 * Maps the state of one person under one batch control to the Ldi schema, pointing at the last
 * evaluation and at the last execution ids that processed and checked the person. The unique index
 * on PersonId, ControlId and TenantId allows one row per person per control.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Peltafen.Compliance.People;

namespace Peltafen.Compliance.LdiModule.Batch;

[Table("PersonControlRecord", Schema = "Ldi")]
[Microsoft.EntityFrameworkCore.Index(nameof(PersonId), nameof(ControlId), nameof(TenantId), IsUnique = true, Name = "UK_PersonControlRecord_1")]
public class PersonControlRecord : Entity<long>
{
	[Required]
	public int TenantId { get; set; }

	[Required]
	public long PersonId { get; set; }

	[Required]
	public long ControlId { get; set; }

	[Required]
	public DateTime CreatedOnUtc { get; set; }

	/// <summary>
	/// ControlState is stored as its member name in an nvarchar(32) column, so names longer than 32
	/// characters cannot be saved.
	/// </summary>
	[Required]
	[Column(TypeName = "nvarchar(32)")]
	public ControlState State { get; set; }

	[Required]
	public long LastEvaluationId { get; set; }

	[Required]
	[MaxLength(128)]
	public string LastExecutionId { get; set; }

	[Required]
	[MaxLength(128)]
	public string LastCheckedExecutionId { get; set; }

	[Required]
	public DateTime LastCheckedOnUtc { get; set; }

	[Required]
	public DateTime CheckedOnFechaNovedad { get; set; }

	public long ProcessCount { get; set; }

	public Person Person { get; set; }

	public BatchControlConfig Control { get; set; }

	public Evaluation LastEvaluation { get; set; }
}
