/*
 * Shows a schedule that groups alert configuration ids, holding both the ids and the schedule as
 * objects and as serialized strings, with full audit fields.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Agent;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosAlertScheduleConfigurationDto : FullAuditedEntityDto<long>
    {
        public long[] AlertConfigurations { get; set; }

        public ScheduleBase ScheduleConfiguration { get; set; }

        public string Name { get; set; }

        public string SerializedAlertConfigurations { get; set; }

        public string SerializedScheduleConfiguration { get; set; }
    }
}
