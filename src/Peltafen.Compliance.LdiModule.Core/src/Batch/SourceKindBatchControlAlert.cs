/*
 * Maps an alert raised for one person during a batch control run to the Ldi schema. It links the
 * control, the run record, the person record, the evaluation, the creating user and the treating
 * user, and keeps its settings as serialized text.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.LdiModule.Batch;

[Table("SourceKindBatchControlAlert", Schema = "Ldi")]
public class SourceKindBatchControlAlert : Entity<string>
{
	[Required]
	[MaxLength(50)]
	public string AlertName { get; set; }

	[Required]
	public long BatchControlConfigId { get; set; }

	[Required]
	public long BatchControlRecordId { get; set; }

	[Required]
	public long PersonControlRecordId { get; set; }

	[Required]
	public long EvaluationId { get; set; }

	[Required]
	public DateTime CreatedOnUtc { get; set; }

	[Required]
	public long CreatedByUserId { get; set; }

	[MaxLength(50)]
	public string WorkflowInstanceId { get; set; }

	/// <summary>
	/// ExpirationDate, TreatedOnUtc and TreatedByUserId are nullable, so an alert row can exist
	/// before anyone treats it, while SerializedConfiguration must always be present.
	/// </summary>
	public DateTime? ExpirationDate { get; set; }

	public DateTime? TreatedOnUtc { get; set; }

	public long? TreatedByUserId { get; set; }

	public string Opinion { get; set; }

	[Required]
	public string SerializedConfiguration { get; set; }

	public int TenantId { get; set; }

	public BatchControlConfig BatchControlConfig { get; set; }

	public BatchControlRecord BatchControlRecord { get; set; }

	public PersonControlRecord PersonControlRecord { get; set; }

	public Evaluation Evaluation { get; set; }

	public User CreatedByUser { get; set; }

	public User TreatedByUser { get; set; }
}
