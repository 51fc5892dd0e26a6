/*
 * One origin identifier of an alert, with its kind and an unusual flag plus the time, user id and
 * reason tied to that flag.
 */
using System;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public class SosAlertOriginIdentifierDto : EntityDto<long>
    {
        public long AlertId { get; set; }
        public string OriginKind { get; set; }
        public string OriginIdentifier { get; set; }
        public bool IsUnusual { get; set; }
        public DateTime? IsUnusualTime { get; set; }
        public long? IsUnusualUserId { get; set; }
        public string IsUnusualReason { get; set; }
    }
}
