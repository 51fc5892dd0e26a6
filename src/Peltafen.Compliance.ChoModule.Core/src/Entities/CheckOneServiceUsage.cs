/*
 * Each row logs a timestamped status code together with the caller, trace id, remote IP, user
 * agent and four optional durations, in Cho.CheckOneServiceUsage. It has no link to CheckOne, and
 * UserId may be null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Peltafen.Compliance.ChoModule.Entities
{

    /// <summary>
    /// The non-unique index leads with TimestampUtc and then TenantId, so queries that filter on a
    /// time range can seek on it.
    /// </summary>
    [Table("CheckOneServiceUsage", Schema = "Cho")]
    [Index(nameof(TimestampUtc), nameof(TenantId), IsUnique = false, Name = "IX_ChoServiceUsage_TenantId_Kind_TimestampUtc")]
    public class CheckOneServiceUsage : Entity<long>
    {
        /// <summary>
        /// Range(1, long.MaxValue) makes validation reject a TenantId of 0 or below, unlike the
        /// check tables.
        /// </summary>
        [Range(1, long.MaxValue)]
        [Required]
        public int TenantId { get; set; }

        public long? UserId { get; set; }

        [Required]
        public DateTime TimestampUtc { get; set; }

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
}
