/*
 * Carries a named batch control setting for a SegmentName, with FullAuditedEntityDto audit fields;
 * SearchModifiedPeopleOnly defaults to false.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.ChoModule.Batch
{
    public class CheckOneBatchControlConfigDto : FullAuditedEntityDto<long>
    {
        public string Name { get; set; }
        public string SegmentName { get; set; }
        public bool SearchModifiedPeopleOnly { get; set; }
    }
}
