/*
 * Maps one case in Sos.Case with its creation, closure and forced-closure details plus free-text
 * fields, linking the creating and closing users to User rows through optional navigations.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.SosModule.Cases
{
    /// <summary>
    /// The unique index spans CaseNo and TenantId, so one CaseNo can recur across tenants but not
    /// within a tenant.
    /// </summary>
    [Table("Case", Schema = "Sos")]
    [Index(nameof(CaseNo), nameof(TenantId), IsUnique = true, Name = "UK_SosCase")]
    public class SosCase : Entity<long>
    {
        [Required]
        public long CaseNo { get; set; }

        [Required]
        public int TenantId { get; set; }

        [Required]
        public DateTime CreatedOnUtc { get; set; }

        /// <summary>
        /// EF pairs this with CreatedByUser by name; because it is nullable, that relation is
        /// optional, as is ClosedByUserId with ClosedByUser.
        /// </summary>
        public long? CreatedByUserId { get; set; }

        public DateTime? ClosedOnUtc { get; set; }

        public long? ClosedByUserId { get; set; }

        [Required]
        public bool ForcedClosure { get; set; }

        public string ForcedClosureReason { get; set; }

        [Required]
        public long OriginalAlertId { get; set; }

        public string Cover { get; set; }

        public string Opinion { get; set; }

        public string SystemLog { get; set; }

        public User CreatedByUser { get; set; }

        public User ClosedByUser { get; set; }
    }
}
