/*
 * Maps a tenant's search source to the Ldi schema, with its kind, display caption, enabled switch,
 * description, an optional required feature and a logo url.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Peltafen.Compliance.LdiModule;

/// <summary>
/// Name and Caption must each be unique within a tenant.
/// </summary>
[Table("HostSource", Schema = "Ldi")]
[Index(nameof(Name), nameof(TenantId), IsUnique = true, Name = "UK_HostSource_1")]
[Index(nameof(Caption), nameof(TenantId), IsUnique = true, Name = "UK_HostSource_2")]
public class HostSource : Entity
{
	[Required]
	[MaxLength(100)]
	public string Name { get; set; }

	/// <summary>
	/// Validation rejects a zero KindId, so every source must point at a saved kind.
	/// </summary>
	[Required]
	[Range(1, int.MaxValue)]
	public int KindId { get; set; }

	[Required]
	[MaxLength(255)]
	public string Caption { get; set; }

	[Required]
	public bool IsEnabled { get; set; }

	[MaxLength(4000)]
	public string Description { get; set; }

	[MaxLength(128)]
	public string RequiredFeature { get; set; }

	[MaxLength(4000)]
	public string LogoUrl { get; set; }

	[Required]
	public int TenantId { get; set; }

	public HostSourceKind Kind { get; set; }
}
