/*
 * Maps a tenant's named search configuration to the Ldi schema: the similarity factors, whether
 * both name and document are required, the sources kept as serialized text and the bulletins
 * search settings.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Peltafen.Compliance.LdiModule;

[Table("SearchConfiguration", Schema = "Ldi")]
[Index(nameof(Name), nameof(TenantId), IsUnique = true, Name = "UK_SearchConfiguration")]
public class SearchConfiguration : Entity<long>
{
	[Required]
	public int TenantId { get; set; }

	[Required]
	[MaxLength(50)]
	public string Name { get; set; }

	public bool IsDefault { get; set; }

	/// <summary>
	/// Validation limits both similarity factors to values from 0 through 100.
	/// </summary>
	[Required]
	[Range(0, 100)]
	public int FactorSimilitud { get; set; }

	[Required]
	[Range(0, 100)]
	public int FactorSimilitudInverso { get; set; }

	[Required]
	public bool RequireNameAndDocument { get; set; }

	public string SerializedSources { get; set; }

	public string BulletinsSearchConfig { get; set; }
}
