using Abp.Organizations;
using AutoMapper;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Organizations.Dto;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.RoModule.Universal;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.RoModule;

/// <summary>
/// Mapeos Ro.
/// </summary>
internal static class RoDtoMapper
{
    /// <summary>
    /// Registers one-way entity-to-DTO maps only; no reverse maps are created, so mapping these
    /// DTOs back onto entities needs its own CreateMap.
    /// </summary>
    public static void CreateMappings(IMapperConfigurationExpression configuration)
    {
        configuration.CreateMap<RoClobData, RoClobDataDto>();
        // RoControl maps to both a read DTO and an edit input, so members added to RoControl reach
        // both by matching name.
        configuration.CreateMap<RoControl, RoControlDto>();
        configuration.CreateMap<RoControl, RoControlEditInput>();
        configuration.CreateMap<RoControlEjecucion, RoControlEjecucionDto>();
        configuration.CreateMap<RoControlEjecucionSystemLog, RoControlEjecucionSystemLogDto>();
        configuration.CreateMap<RoPlanDeAccion, RoPlanDeAccionDto>();
        configuration.CreateMap<RoPlanDeAccionSystemLog, RoPlanDeAccionSystemLogDto>();
        configuration.CreateMap<RoRelationControlRisk, RoRelationControlRiskEditInput>();
        configuration.CreateMap<RoRiskMap, RoRiskMapDto>();
        // RoRiskMap also maps to RoRiskMapNodeOption, a second shape of the same entity.
        configuration.CreateMap<RoRiskMap, RoRiskMapNodeOption>();
        configuration.CreateMap<RoRiskMapEvaluation, RoRiskMapEvaluationDto>();
        configuration.CreateMap<RoRiskMapEvaluationSystemLog, RoRiskMapEvaluationSystemLogDto>();
        configuration.CreateMap<RoRiskMapNodeTypification, RoRiskMapNodeTypificationDto>();
        // The shared entities that the Ro DTOs carry (users, units, descriptives, workflows), as
        // LdiDtoMapper maps its users, so the module maps them without the main application.
        configuration.CreateMap<User, UserListDto>();
        configuration.CreateMap<OrganizationUnit, OrganizationUnitDto>();
        configuration.CreateMap<Descriptive, DescriptiveDto>();
        configuration.CreateMap<WorkflowDefinition, WorkflowDefinitionDto>();
    }
}
