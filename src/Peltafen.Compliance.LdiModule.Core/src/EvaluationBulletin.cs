/*
 * Maps a bulletin found for an evaluation to the Ldi schema, with its url, an optional country,
 * region and year, highlighted text and labels kept as a single string.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.LdiModule;

/// <summary>
/// The non-unique index on EvaluationId and TenantId lets all bulletins of one evaluation be read
/// together.
/// </summary>
[Table("EvaluationBulletin", Schema = "Ldi")]
[Microsoft.EntityFrameworkCore.Index(nameof(EvaluationId), nameof(TenantId), IsUnique = false, Name = "IX_EvaluationBulletin_1")]
public class EvaluationBulletin : Entity<long>
{
	[Required]
	public int TenantId { get; set; }

	[Required]
	public long EvaluationId { get; set; }

	[Required]
	[MaxLength(1024)]
	public string Url { get; set; }

	public int? CountryId { get; set; }

	[MaxLength(128)]
	public string Region { get; set; }

	public int? Year { get; set; }

	[MaxLength(4000)]
	public string Highlighting { get; set; }

	[MaxLength(2000)]
	public string Labels { get; set; }

	public Evaluation Evaluation { get; set; }

	public HostBulletinsCountry Country { get; set; }

	/// <summary>
	/// Whether the reviewer asked to keep the bulletin with the evaluation; not a column.
	/// </summary>
	[NotMapped]
	public bool Register { get; set; }
}
