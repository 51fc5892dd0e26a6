/*
 * Holds one alert row of the list page. The Id comes from EntityDto<long>, and SosAlertListOutput
 * carries these rows beside TotalCount. SosAlertForDetailDto extends it with a criteria code and a
 * workflow party.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Users.Dto;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// A row of the alert list (SosAlert/GetAlertsForList).
    /// </summary>
    public class SosAlertListDto : EntityDto<long>
    {
        public long AlertNo { get; set; }
        /// <summary>
        /// Nullable, unlike AlertNo, so an alert need not point to an original one.
        /// </summary>
        public long? OriginalSosAlertId { get; set; }
        public int TenantId { get; set; }
        public string AlertData { get; set; }
        public long PersonId { get; set; }
        public int? Level { get; set; }
        public SosAlertQualification Qualification { get; set; }
        public string Opinion { get; set; }
        public long ExplicitConfigurationId { get; set; }
        public int? ValidationState { get; set; }
        public DateTime? ValidationDate { get; set; }
        public long? ValidationReportId { get; set; }
        public DateTime CreationTime { get; set; }
        public long? CreatorUserId { get; set; }
        public UserDto CreatedByUser { get; set; }
        public int? ForzajeState { get; set; }
        public bool ForcedClosure { get; set; }
        public string WorkflowId { get; set; }
        public bool WorkflowContinued { get; set; }
        public bool WorkflowContinuedStarted { get; set; }
        public long? TreatedByUserId { get; set; }
        public DateTime? TreatedOnUtc { get; set; }
        public string ChangedInformationJson { get; set; }
        /// <summary>
        /// Nullable, so a row need not belong to a case. SosAlertListInput filters on it through
        /// CaseNumber.
        /// </summary>
        public long? CaseNumber { get; set; }
        /// <summary>
        /// Answers the nullable IsForzable filter of SosAlertListInput. Here it always has a value,
        /// false by default.
        /// </summary>
        public bool IsForzable { get; set; }
    }
}
