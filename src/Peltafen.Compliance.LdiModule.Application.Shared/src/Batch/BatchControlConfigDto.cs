using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.LdiModule.Alerts;
using Peltafen.Compliance.LdiModule.Configuration;

namespace Peltafen.Compliance.LdiModule.Batch
{
    /// <summary>
    /// A batch control with its search configuration and its alert rule read back from the stored
    /// JSON (kept as stored in SerializedSourceKindAlertConfiguration).
    /// </summary>
    public class BatchControlConfigDto : EntityDto<long>
    {
        public string Name { get; set; }

        public string SegmentName { get; set; }

        public long SearchConfigurationId { get; set; }

        public SearchConfigurationDto SearchConfiguration { get; set; }

        public bool SearchName { get; set; }

        public bool SearchDocument { get; set; }

        public bool SearchIdTributaria { get; set; }

        public bool SearchModifiedPeopleOnly { get; set; }

        public string SerializedSourceKindAlertConfiguration { get; set; }

        public SourceKindAlertConfig SourceKindAlertConfiguration { get; set; }

        public bool IsDeleted { get; set; }

        public DateTime CreationTime { get; set; }

        public long? CreatorUserId { get; set; }
    }
}
