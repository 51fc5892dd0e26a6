/*
 * Flat row for the alert list, holding ids next to display text such as the configuration name,
 * the treating user's name and surname, and the person's identification and its type name.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// [NotMapped] keeps Entity Framework from adding this class to its model as an entity.
    /// </summary>
    [NotMapped]
    public class SosAlertListView
    {
        public long Id { get; set; }
        public int TenantId { get; set; }
        public long AlertNo { get; set; }
        public long AlertConfigurationId { get; set; }
        public string AlertConfigurationName { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public DateTime? TreatedOnUtc { get; set; }
        public string TreatedByUserName { get; set; }
        public string TreatedByUserSurname { get; set; }
        public long PersonId { get; set; }
        public string PersonName { get; set; }
        public string PersonIdentification { get; set; }
        public string PersonIdentificationTypeName { get; set; }
        public long? CaseNumber { get; set; }
        public bool ForcedClosure { get; set; }
        public bool Noncompliance { get; set; }
        public bool NoncomplianceAlert { get; set; }
        public string WorkflowInstanceId { get; set; }
        /// <summary>
        /// The column attribute gives this enum a text store type of at most 16 characters rather
        /// than a numeric one.
        /// </summary>
        [Column(TypeName = "nvarchar(16)")]
        public SosAlertQualification Qualification { get; set; }
    }
}
