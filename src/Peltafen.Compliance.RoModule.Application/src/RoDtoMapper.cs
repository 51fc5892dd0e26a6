/*
 * Registers one-way AutoMapper maps from Ro entities to their DTOs and edit inputs. RoControl and
 * RoRiskMap each get two target types. Mapping back from a DTO to an entity would need its own
 * map.
 */
using AutoMapper;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.RoModule.Universal;

namespace Peltafen.Compliance.RoModule;

/// <summary>
/// Mapeos Ro.
/// </summary>
internal static class RoDtoMapper
{
    public static void CreateMappings(IMapperConfigurationExpression configuration)
    {
        configuration.CreateMap<RoClobData, RoClobDataDto>();
        configuration.CreateMap<RoControl, RoControlDto>();
        configuration.CreateMap<RoControl, RoControlEditInput>();
        configuration.CreateMap<RoControlEjecucion, RoControlEjecucionDto>();
        configuration.CreateMap<RoControlEjecucionSystemLog, RoControlEjecucionSystemLogDto>();
        configuration.CreateMap<RoPlanDeAccion, RoPlanDeAccionDto>();
        configuration.CreateMap<RoPlanDeAccionSystemLog, RoPlanDeAccionSystemLogDto>();
        configuration.CreateMap<RoRelationControlRisk, RoRelationControlRiskEditInput>();
        configuration.CreateMap<RoRiskMap, RoRiskMapDto>();
        configuration.CreateMap<RoRiskMap, RoRiskMapNodeOption>();
        configuration.CreateMap<RoRiskMapEvaluation, RoRiskMapEvaluationDto>();
        configuration.CreateMap<RoRiskMapEvaluationSystemLog, RoRiskMapEvaluationSystemLogDto>();
        configuration.CreateMap<RoRiskMapNodeTypification, RoRiskMapNodeTypificationDto>();
    }
}
