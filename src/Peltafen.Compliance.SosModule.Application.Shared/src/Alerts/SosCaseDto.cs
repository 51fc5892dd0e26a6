/*
 * Case data with creating and closing user objects next to their nullable ids, force-closure
 * fields, cover, opinion, system log and the alerts of the case.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public class SosCaseDto : EntityDto<long>
    {
        public UserListDto CreatedByUser { get; set; }
        public UserListDto ClosedByUser { get; set; }
        /// <summary>
        /// Starts as an empty array so a case built without alerts can be enumerated without a null
        /// check.
        /// </summary>
        public SosAlertDto[] Alerts { get; set; } = Array.Empty<SosAlertDto>();

        public long CaseNo { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public long? CreatedByUserId { get; set; }
        public DateTime? ClosedOnUtc { get; set; }
        public long? ClosedByUserId { get; set; }
        public bool ForcedClosure { get; set; }
        public string ForcedClosureReason { get; set; }
        public long OriginalAlertId { get; set; }
        public string Cover { get; set; }
        public string Opinion { get; set; }
        public string SystemLog { get; set; }
    }
}
