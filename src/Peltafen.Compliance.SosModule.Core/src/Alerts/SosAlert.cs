/*
 * Maps one alert in the Sos schema: a long-keyed row linking an alert configuration to a person,
 * with its workflow instance, case number, expiry, treatment and noncompliance flags and a
 * qualification. EF Core pairs each foreign-key id with the navigation of the same name minus the
 * Id suffix, such as PersonId with Person. The unique index on the class makes AlertNo unique per
 * tenant rather than globally.
 */
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule.Alerts
{
    [Table("Alert", Schema = "Sos")]
    [Index(nameof(AlertNo), nameof(TenantId), IsUnique = true, Name = "UK_SosAlert")]
    public partial class SosAlert : Entity<long>
    {
        public SosAlert()
        {
        }

        /// <summary>
        /// AlertNo is unique only together with TenantId: AlertNo 42 may exist once for tenant 1
        /// and once for tenant 2, but a second row with 42 for tenant 1 breaks UK_SosAlert on save.
        /// </summary>
        [Required]
        public long AlertNo { get; set; }

        [Required]
        public int TenantId { get; set; }

        [Required]
        public long AlertConfigurationId { get; set; }

        [Required]
        public long PersonId { get; set; }

        /// <summary>
        /// Creation time and creator are plain columns because the class derives from
        /// Entity&lt;long&gt;, which adds no audit fields.
        /// </summary>
        [Required]
        public DateTime CreatedOnUtc { get; set; }

        public long? CreatedByUserId { get; set; }

        [MaxLength(50)]
        public string WorkflowInstanceId { get; set; }

        public int? EmpresaOperacionId { get; set; }

        public int? SucursalOperacionId { get; set; }

        public int? EmpresaPersonaId { get; set; }

        public int? SucursalPersonaId { get; set; }

        public long? OficialCuentaUserId { get; set; }

        public long? CaseNumber { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public DateTime? TreatedOnUtc { get; set; }

        public long? TreatedByUserId { get; set; }

        [Required]
        public bool ForcedClosure { get; set; }

        [Required]
        public bool Noncompliance { get; set; }

        [Required]
        public bool NoncomplianceAlert { get; set; }

        public long? NoncomplianceAlertNo { get; set; }

        [Required]
        public bool DisableQualificationChange { get; set; }

        [Required]
        [Column(TypeName = "nvarchar(16)")]
        public SosAlertQualification Qualification { get; set; }

        public SosAlertConfiguration AlertConfiguration { get; set; }

        public Person Person { get; set; }

        public User CreatedByUser { get; set; }

        public User OficialCuentaUser { get; set; }

        public User TreatedByUser { get; set; }

        public ICollection<SosAlertSystemLog> SystemLogs { get; set; }
    }
}
