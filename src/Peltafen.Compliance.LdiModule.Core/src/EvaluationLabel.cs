using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.LdiModule;

/// <summary>
/// A label given to an evaluation as a whole, by the user who registered it (up to 30 characters,
/// like a user's tag).
/// </summary>
[Table("EvaluationLabel", Schema = "Ldi")]
public class EvaluationLabel : Entity<long>
{
	[Required]
	public int TenantId { get; set; }

	[Required]
	[MaxLength(30)]
	public string Label { get; set; }

	/// <summary>
	/// The id of the user who gave the label.
	/// </summary>
	[Required]
	public long CreatedBy { get; set; }
}
