/*
 * Links an alert to one originating operation by its string id and kind, with the same unusual
 * flag, time, user id and reason columns as the origin identifier rows.
 */
using Abp.Domain.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System;


namespace Peltafen.Compliance.SosModule.Alerts
{
    [Table("AlertOriginOperation", Schema = "Sos")]
    public class SosAlertOriginOperation : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long AlertId { get; set; }

        [Required]
        [MaxLength(128)]
        public string OperationId { get; set; }

        [Required]
        [MaxLength(64)]
        public string OperationKind { get; set; }

        [Required]
        public bool IsUnusual { get; set; }

        public DateTime? IsUnusualTime { get; set; }

        public long? IsUnusualUserId { get; set; }

        public string IsUnusualReason { get; set; }

        /// <summary>
        /// The operation's number, date, amount, currency, description, application number and
        /// account countries are nullable columns on this row, with no declared string lengths, so
        /// they can be read without joining another table.
        /// </summary>
        public string OperationNumber { get; set; }
        public DateTime? OperationDate { get; set; }
        public decimal? OperationAmount { get; set; }
        public string OperationCurrency { get; set; }
        public string OperationDescription { get; set; }
        public string ApplicationNumber { get; set; }
        public string CountryAccountOrigin { get; set; }
        public string CountryAccountDestination { get; set; }

        public SosAlert Alert { get; set; }
    }
}
