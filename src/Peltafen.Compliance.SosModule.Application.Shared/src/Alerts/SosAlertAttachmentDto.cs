/*
 * Carries one attachment of an alert, with full audit fields and a long key, tying it to a binary
 * object by Guid.
 */
using System;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public class SosAlertAttachmentDto : FullAuditedEntityDto<long>
    {
        public long AlertId { get; set; }
        public Guid BinaryObjectId { get; set; }
        public string Description { get; set; }
        public string Notes { get; set; }
        public string ExternalIdentifier { get; set; }
    }
}
