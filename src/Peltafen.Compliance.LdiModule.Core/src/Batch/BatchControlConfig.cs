/*
 * Maps a tenant's batch control definition to the Ldi schema: the search configuration it runs
 * with, which person fields it searches on, and schedule, alert and filter settings kept as
 * serialized text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.LdiModule.Batch;

/// <summary>
/// The unique index on Name plus TenantId lets two tenants reuse a name but rejects a second
/// control with the same name inside one tenant when saved.
/// </summary>
[Table("BatchControlConfig", Schema = "Ldi")]
[Microsoft.EntityFrameworkCore.Index(nameof(Name), nameof(TenantId), IsUnique = true, Name = "UK_BatchControlConfig_1")]
public class BatchControlConfig : FullAuditedEntity<long>
{
	public int TenantId { get; set; }

	[Required]
	[MaxLength(50)]
	public string Name { get; set; }

	[Required]
	[MaxLength(128)]
	public string SegmentName { get; set; }

	[Required]
	public long SearchConfigurationId { get; set; }

	public bool SearchName { get; set; }

	public bool SearchDocument { get; set; }

	public bool SearchIdTributaria { get; set; }

	public bool SearchModifiedPeopleOnly { get; set; }

	public string SerializedScheduleConfiguration { get; set; }

	public string SerializedSourceKindAlertConfiguration { get; set; }

	public string SerializedFilterEmpresas { get; set; }

	public SearchConfiguration SearchConfiguration { get; set; }
}
