/*
 * Maps a user's tag to the Ldi schema. A unique index lets each value of up to 30 characters
 * appear only once per user and tenant.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Peltafen.Compliance.LdiModule;

[Table("Tag", Schema = "Ldi")]
[Index(nameof(Value), nameof(UserId), nameof(TenantId), IsUnique = true, Name = "UX_Tag_TenantId_UserId_Value")]
public class Tag : Entity<long>
{
	[Required]
	[Range(1, Int32.MaxValue)]
	public int TenantId { get; set; }

	[Required]
	[Range(1, Int64.MaxValue)]
	public long UserId { get; set; }

	[Required]
	[MaxLength(30)]
	public string Value { get; set; }
}
