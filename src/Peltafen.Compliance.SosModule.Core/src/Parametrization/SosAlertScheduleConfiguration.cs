/*
 * Maps a named, per-tenant schedule to table AlertScheduleConfiguration in schema Sos with full
 * ABP auditing. It keeps its alert list and schedule as serialized text, beside fields that record
 * run state.
 */
using Abp.Auditing;
using Abp.Domain.Entities.Auditing;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    [Table("AlertScheduleConfiguration", Schema = "Sos"), Microsoft.EntityFrameworkCore.Index(nameof(Name), nameof(TenantId), IsUnique = true, Name = SosAlertScheduleConfiguration.Indexes.Uk)]
    public class SosAlertScheduleConfiguration : FullAuditedEntity<long>
    {
        public static class Indexes
        {
            public const string Uk = "UK_SosAlertScheduleConfiguration";
        }

        #region Generación interna

        /// <summary>
        /// DisableAuditing keeps IsRunning, LastExecutionId and LastExecutionUtc out of ABP entity
        /// history, so changing them adds no audit entries.
        /// </summary>
        [DisableAuditing]
        public bool IsRunning { get; set; }

        [MaxLength(128), DisableAuditing]
        public string LastExecutionId { get; set; }

        [DisableAuditing]
        public DateTime? LastExecutionUtc { get; set; }

        #endregion Generación interna

        [Required, MaxLength(50)]
        public string Name { get; set; }

        [Required]
        public int TenantId { get; set; }

        /// <summary>
        /// Required here, while the schedule text below may be null.
        /// </summary>
        [Required]
        public string SerializedAlertConfigurations { get; set; }

        public String SerializedScheduleConfiguration { get; set; }
    }
}
