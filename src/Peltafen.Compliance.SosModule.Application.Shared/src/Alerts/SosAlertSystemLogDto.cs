/*
 * System log entry of an alert with creation audit fields, carrying the alert and creator user
 * objects next to the alert id, kind and data.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public class SosAlertSystemLogDto : CreationAuditedEntityDto<long>
    {
        public SosAlertDto Alert { get; set; }
        public UserListDto CreatorUser { get; set; }

        public long AlertId { get; set; }
        public string LogKind { get; set; }
        public string LogData { get; set; }
    }
}
