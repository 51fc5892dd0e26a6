/*
 * Maps three host-level lookup tables for bulletin searches to the Ldi schema: countries, regions
 * of a country, and search terms. Each has an IsEnabled switch and no tenant column.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Peltafen.Compliance.LdiModule;

/// <summary>
/// Code and Name are each unique on their own across all countries.
/// </summary>
[Table("HostBulletinsCountry", Schema = "Ldi")]
[Index(nameof(Code), IsUnique = true, Name = "UK_HostBulletinsCountry_1")]
[Index(nameof(Name), IsUnique = true, Name = "UK_HostBulletinsCountry_2")]
public class HostBulletinsCountry : Entity
{
	[Required]
	[MaxLength(10)]
	public string Code { get; set; }

	[Required]
	[MaxLength(128)]
	public string Name { get; set; }

	[Required]
	public bool IsEnabled { get; set; }
}

/// <summary>
/// Region Code and Name are unique only within one country, so two countries may share a region
/// code or name.
/// </summary>
[Table("HostBulletinsCountryRegion", Schema = "Ldi")]
[Index(nameof(Code), nameof(CountryId), IsUnique = true, Name = "UK_HostBulletinsCountryRegion_1")]
[Index(nameof(Name), nameof(CountryId), IsUnique = true, Name = "UK_HostBulletinsCountryRegion_2")]
public class HostBulletinsCountryRegion : Entity
{
	/// <summary>
	/// Validation rejects a zero CountryId, so a region must point at a saved country.
	/// </summary>
	[Required]
	[Range(1, Int32.MaxValue)]
	public int CountryId { get; set; }

	[Required]
	[MaxLength(100)]
	public string Code { get; set; }

	[Required]
	[MaxLength(128)]
	public string Name { get; set; }

	[Required]
	public bool IsEnabled { get; set; }

	public HostBulletinsCountry Country { get; set; }
}

[Table("HostBulletinsTerm", Schema = "Ldi")]
[Index(nameof(Term), IsUnique = true, Name = "UK?HostBulletinsTerm_1")]
public class HostBulletinsTerm : Entity
{
	[Required]
	[MaxLength(128)]
	public string Term { get; set; }

	[Required]
	public bool IsEnabled { get; set; }
}
