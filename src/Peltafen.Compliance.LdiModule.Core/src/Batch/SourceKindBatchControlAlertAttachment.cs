/*
 * Maps a file attached to an alert to the Ldi schema, linked through BinaryObjectId to a stored
 * binary object, with a required Description and optional Notes.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.LdiModule.Batch;

[Table("SourceKindBatchControlAlertAttachment", Schema = "Ldi")]
public class SourceKindBatchControlAlertAttachment : Entity<long>
{
	[Required]
	[MaxLength(50)]
	public string AlertId { get; set; }

	[Required]
	public Guid BinaryObjectId { get; set; }

	[Required]
	[MaxLength(256)]
	public string Description { get; set; }

	public string Notes { get; set; }

	[Required]
	public int TenantId { get; set; }

	public BinaryObject BinaryObject { get; set; }
}
