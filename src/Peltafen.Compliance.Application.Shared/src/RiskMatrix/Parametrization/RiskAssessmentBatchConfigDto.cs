/*
 * Stored batch configuration with audit fields: its matrix by id and as an object, a segment name,
 * a schedule as both ScheduleBase and serialized text, and the flags ModifiedEntitiesOnly and
 * NotRegisterIfEqualsToLast.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Agent;

namespace Peltafen.Compliance.RiskMatrix.Parametrization
{
    public class RiskAssessmentBatchConfigDto : FullAuditedEntityDto<long>
    {
        public MatrixConfigurationDto Matrix { get; set; }
        public ScheduleBase ScheduleConfiguration { get; set; }
        public string Name { get; set; }
        public long MatrixId { get; set; }
        public string SegmentName { get; set; }
        public bool ModifiedEntitiesOnly { get; set; }
        public bool NotRegisterIfEqualsToLast { get; set; }
        public string SerializedScheduleConfiguration { get; set; }
    }
}
