/*
 * Maps one match of an evaluation to the Ldi schema: its score and result, whether the document
 * matched, the source and source kind it came from, the matched name, document and IdTributaria,
 * and the full response kept as serialized text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.LdiModule;

[Table("EvaluationMatch", Schema = "Ldi")]
[Microsoft.EntityFrameworkCore.Index(nameof(EvaluationId), nameof(TenantId), IsUnique = false, Name = "IX_EvaluationMatch_1")]
public class EvaluationMatch : Entity<long>
{
	[Required]
	public int TenantId { get; set; }

	public long EvaluationId { get; set; }

	/// <summary>
	/// Stored as its member name in an nvarchar(24) column, the same way as
	/// Evaluation.EvaluationResult.
	/// </summary>
	[Required]
	[Column(TypeName = "nvarchar(24)")]
	public EvaluationResultType EvaluationResult { get; set; }

	[Required]
	public int Score { get; set; }

	[Required]
	public bool IsDocumentMatch { get; set; }

	/// <summary>
	/// SourceId and SourceKindId are ints because HostSource and HostSourceKind derive from Entity,
	/// whose key is an int.
	/// </summary>
	[Required]
	public int SourceId { get; set; }

	[Required]
	public int SourceKindId { get; set; }

	[Required]
	[MaxLength(512)]
	public string Name { get; set; }

	[MaxLength(100)]
	public string Document { get; set; }

	[MaxLength(100)]
	public string IdTributaria { get; set; }

	[MaxLength(2000)]
	public string Labels { get; set; }

	[Required]
	public string SerializedResponseDocument { get; set; }

	public Evaluation Evaluation { get; set; }

	public HostSource Source { get; set; }

	public HostSourceKind SourceKind { get; set; }

	/// <summary>
	/// The search hit the match was made from; not a column: SerializedResponseDocument keeps its
	/// JSON copy.
	/// </summary>
	[NotMapped]
	public SearchEngines.Hit Hit { get; set; }
}
