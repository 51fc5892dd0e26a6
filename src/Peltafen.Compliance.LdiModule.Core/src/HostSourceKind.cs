/*
 * Maps a source kind, a short code with a legend, to the Ldi schema, and makes two kinds equal
 * when their Ids are equal.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Peltafen.Compliance.LdiModule;

[Table("HostSourceKind", Schema = "Ldi")]
[Index(nameof(Code), IsUnique = true, Name = "UK_HostSourceKind_1")]
[Index(nameof(Legend), IsUnique = true, Name = "UK_HostSourceKind_2")]
public class HostSourceKind : Entity, IEquatable<HostSourceKind>
{
	[Required]
	[MaxLength(5)]
	public string Code { get; set; }

	[Required]
	[MaxLength(20)]
	public string Legend { get; set; }

	public bool Equals(HostSourceKind other)
	{
		// Only Id is compared, so two unsaved kinds that both still have the default Id count as
		// equal.
		return other is not null && this.Id == other.Id;
	}

	public override bool Equals(object obj)
	{
		return Equals(obj as HostSourceKind);
	}

	public override int GetHashCode()
	{
		return base.GetHashCode();
	}
}
