/*
 * Maps one logged call to an Ldi service to the Ldi schema. Each row holds the tenant, an optional
 * user, the time, the service kind, the status code, the caller, the trace id, the remote address,
 * the user agent and optional durations for each stage.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.LdiModule;

[Table("ServiceUsage", Schema = "Ldi")]
[Microsoft.EntityFrameworkCore.Index(nameof(TimestampUtc), nameof(Kind), nameof(TenantId), IsUnique = false, Name = "IX_ServiceUsage_TenantId_Kind_TimestampUtc")]
public partial class ServiceUsage : Entity<long>
{
	[Required]
	[Range(1, Int64.MaxValue)]
	public int TenantId { get; set; }

	public long? UserId { get; set; }

	[Required]
	public DateTime TimestampUtc { get; set; }

	/// <summary>
	/// Kind is stored as its member name in an nvarchar(128) column, so the index compares it as
	/// text.
	/// </summary>
	[Required]
	[Column(TypeName = "nvarchar(128)")]
	public LdiServiceKind Kind { get; set; }

	[Required]
	public int StatusCode { get; set; }

	[Required]
	[StringLength(1024)]
	public string Caller { get; set; }

	[StringLength(128)]
	public string TraceId { get; set; }

	[Required]
	[StringLength(128)]
	public string RemoteIP { get; set; }

	[StringLength(4000)]
	public string UserAgent { get; set; }

	public long? PreparationDuration { get; set; }

	public long? GatewayDuration { get; set; }

	public long? ProcessDuration { get; set; }

	public long? OverallDuration { get; set; }
}
