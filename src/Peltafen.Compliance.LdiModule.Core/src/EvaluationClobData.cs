/*
 * Maps an evaluation's large text fields to the Ldi schema: the opinion and the serialized source
 * and bulletin search requests, tied to the evaluation by EvaluationId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Peltafen.Compliance.LdiModule;

[Table("EvaluationClobData", Schema = "Ldi")]
public class EvaluationClobData
{
	[Required]
	public int TenantId { get; set; }

	[Required]
	public long EvaluationId { get; set; }

	public string Opinion { get; set; }

	public string SerializedSourcesSearchRequest { get; set; }

	public string SerializedBulletinsSearchRequest { get; set; }
}
