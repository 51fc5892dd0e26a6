/*
 * Registers the AutoMapper maps between the SOS module's entities and its DTOs and edit inputs.
 * Many entities keep settings as JSON text, and their maps turn that text into typed members with
 * DeserializeFromJson; most other maps copy members by name. A few members are filled by calling
 * services while an object is being mapped: the private With helper resolves a repository or
 * application service from the container, runs one call and releases it. CreateMappings has to be
 * applied to the mapper configuration before any of these maps are used, and the service-backed
 * members run again for every object mapped.
 */
using System;
using System.Linq;
using Abp.Application.Features;
using Abp.Authorization.Users;
using Abp.AutoMapper;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Authorization.Roles;

using Abp.Organizations;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Authorization.Roles;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.SosModule.Alerts;
using Peltafen.Compliance.SosModule.Alyc;
using Peltafen.Compliance.SosModule.Banking;
using Peltafen.Compliance.SosModule.Concesionarios;
using Peltafen.Compliance.SosModule.Cva;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Psp;
using Peltafen.Compliance.SosModule.Sgr;
using Peltafen.Compliance.SosModule.Universal;
using Peltafen.Compliance.SosModule.Cases;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// Static holder with no state of its own: CreateMappings plus two private helpers that only
    /// the mapping callbacks use.
    /// </summary>
    internal static class SosDtoMapper
    {
        /// <summary>
        /// Only declares the maps. The lambdas given to MapFrom and ConvertUsing run later, at map
        /// time, once for each source object.
        /// </summary>
        public static void CreateMappings(IMapperConfigurationExpression configuration)
        {
            // The DTO map and the edit-input map below read the same two JSON columns in the same
            // way, so a change to one usually has to be made to both. Each call passes an empty
            // array as DeserializeFromJson's argument.
            configuration.CreateMap<SosAcumulatorConfiguration, SosAcumulatorConfigurationDto>()
                    .ForMember(x => x.OpTypes, opt => opt.MapFrom((s, d) => s.SerializedOpTypes.DeserializeFromJson(Array.Empty<SosAcumulatorConfigurationOpType>())))
                    .ForMember(x => x.Columns, opt => opt.MapFrom((s, d) => s.SerializedColumns.DeserializeFromJson(Array.Empty<SosAcumulatorColumn>())));

            configuration.CreateMap<SosAcumulatorConfiguration, SosAcumulatorConfigurationEditInput>()
                    .ForMember(x => x.OpTypes, opt => opt.MapFrom((s, d) => s.SerializedOpTypes.DeserializeFromJson(Array.Empty<SosAcumulatorConfigurationOpType>())))
                    .ForMember(x => x.Columns, opt => opt.MapFrom((s, d) => s.SerializedColumns.DeserializeFromJson(Array.Empty<SosAcumulatorColumn>())));


            // An expression MapFrom makes AutoMapper guard the member chain, so an alert whose
            // DueCriteria is not loaded gets a null CriteriaCode instead of throwing.
            configuration.CreateMap<SosAlert, SosAlertDto>()
                    .ForMember(x => x.CriteriaCode, opt => opt.MapFrom(s => s.DueCriteria.Code));

            // The alert criteria (SosAlertApplicationService.TenantIntendedAlerts): the tenant's alert list, the alerts
            // the criteria call for and the parties their workflows are started for.
            configuration.CreateMap<SosAlertWorkflowParty, SosAlertWorkflowPartyDto>();
            // On the way back to the entity, Customer is ignored, so a mapped workflow party
            // carries no customer object.
            configuration.CreateMap<SosAlertWorkflowPartyDto, SosAlertWorkflowParty>()
                    .ForMember(x => x.Customer, opt => opt.Ignore());
            // The detail DTO takes the audit and workflow values from members with different
            // names. CreatedByUser is ignored here and stays unset unless the caller fills it.
            configuration.CreateMap<SosAlert, SosAlertForDetailDto>()
                    .ForMember(x => x.CriteriaCode, opt => opt.MapFrom(s => s.DueCriteria.Code))
                    .ForMember(x => x.ExplicitConfigurationId, opt => opt.MapFrom(s => s.AlertConfigurationId))
                    .ForMember(x => x.CreationTime, opt => opt.MapFrom(s => s.CreatedOnUtc))
                    .ForMember(x => x.CreatorUserId, opt => opt.MapFrom(s => s.CreatedByUserId))
                    .ForMember(x => x.WorkflowId, opt => opt.MapFrom(s => s.WorkflowInstanceId))
                    .ForMember(x => x.CreatedByUser, opt => opt.Ignore());
            // The criteria's own Id and Code become CriteriaId and CriteriaCode. Any other members
            // are copied by matching name.
            configuration.CreateMap<SosAlertCriteria, SosIntendedAlertDto>()
                    .ForMember(x => x.CriteriaId, opt => opt.MapFrom(s => s.Id))
                    .ForMember(x => x.CriteriaCode, opt => opt.MapFrom(s => s.Code));
            // Copies by matching names only. The next map relies on it to turn an intended alert
            // into an alert DTO.
            configuration.CreateMap<SosIntendedAlertDto, SosAlertDto>();
            // ConstructUsing builds the result from a nested map to SosAlertDto plus the fixed
            // arguments true and null. ForAllMembers(Ignore) stops AutoMapper from then
            // overwriting what the constructor set.
            configuration.CreateMap<SosIntendedAlertDto, SosAlertStartWorkflowDto>()
                    .ConstructUsing((s, ctx) => new SosAlertStartWorkflowDto(ctx.Mapper.Map<SosAlertDto>(s), true, null))
                    .ForAllMembers(opt => opt.Ignore());
            // An alert rebuilt from its DTO (to route its workflow) keeps its own columns and its
            // workflow party (an empty one when it has none); related objects stay unloaded.
            configuration.CreateMap<SosAlertDto, SosAlert>()
                    .ForMember(x => x.WorkflowParty, opt => opt.MapFrom((s, d) => s.WorkflowParty ?? new SosAlertWorkflowPartyDto()))
                    .ForMember(x => x.AlertConfiguration, opt => opt.Ignore())
                    .ForMember(x => x.Person, opt => opt.Ignore())
                    .ForMember(x => x.CreatedByUser, opt => opt.Ignore())
                    .ForMember(x => x.OficialCuentaUser, opt => opt.Ignore())
                    .ForMember(x => x.TreatedByUser, opt => opt.Ignore())
                    .ForMember(x => x.SystemLogs, opt => opt.Ignore())
                    .ForMember(x => x.DueCriteria, opt => opt.Ignore());
            // The user's Id becomes UserId. Code and Customer are ignored, so they keep the DTO's
            // defaults.
            configuration.CreateMap<User, SosAlertAddWorkflowPartyDto>()
                    .ForMember(x => x.UserId, opt => opt.MapFrom(s => s.Id))
                    .ForMember(x => x.Code, opt => opt.Ignore())
                    .ForMember(x => x.Customer, opt => opt.Ignore());
            // Plain map by matching member names.
            configuration.CreateMap<SosAlertAttachment, SosAlertAttachmentDto>();

            // RuleSet and AuditoriaIncumplimiento are read from JSON, passing a new empty RuleSet
            // or SosAuditoriaIncumplimiento as DeserializeFromJson's argument. The s?. form gives
            // null when the source is null.
            configuration.CreateMap<SosAlertConfiguration, SosAlertConfigurationDto>()
                    .ForMember(x => x.RuleSet, opt => opt.MapFrom((s, d) => s?.SerializedRuleSet.DeserializeFromJson(new Data.Rules.RuleSet())))
                    .ForMember(x => x.AuditoriaIncumplimiento, opt => opt.MapFrom((s, d) => s?.SerializedAuditoriaIncumplimiento.DeserializeFromJson(new SosAuditoriaIncumplimiento())));

            // Same two JSON members as the DTO map above, now for the edit input.
            configuration.CreateMap<SosAlertConfiguration, SosAlertConfigurationEditInput>()
                     .ForMember(x => x.RuleSet, opt => opt.MapFrom((s, d) => s?.SerializedRuleSet.DeserializeFromJson(new Data.Rules.RuleSet())))
                    .ForMember(x => x.AuditoriaIncumplimiento, opt => opt.MapFrom((s, d) => s?.SerializedAuditoriaIncumplimiento.DeserializeFromJson(new SosAuditoriaIncumplimiento())));

            // AlertConfigurations is a JSON array of long ids, read with an empty array as the
            // argument. ScheduleConfiguration is passed a new ScheduleBase instead.
            configuration.CreateMap<SosAlertScheduleConfiguration, SosAlertScheduleConfigurationDto>()
                   .ForMember(x => x.AlertConfigurations, opt => opt.MapFrom((s, d) => s?.SerializedAlertConfigurations.DeserializeFromJson(Array.Empty<long>())))
                   .ForMember(x => x.ScheduleConfiguration, opt => opt.MapFrom((s, d) => s?.SerializedScheduleConfiguration.DeserializeFromJson(new Agent.ScheduleBase())));

            // Mirrors the schedule DTO map for the edit input.
            configuration.CreateMap<SosAlertScheduleConfiguration, SosAlertScheduleConfigurationEditInput>()
                   .ForMember(x => x.AlertConfigurations, opt => opt.MapFrom((s, d) => s?.SerializedAlertConfigurations.DeserializeFromJson(Array.Empty<long>())))
                   .ForMember(x => x.ScheduleConfiguration, opt => opt.MapFrom((s, d) => s?.SerializedScheduleConfiguration.DeserializeFromJson(new Agent.ScheduleBase())));

            // Plain map by matching member names.
            configuration.CreateMap<SosAlertSystemLog, SosAlertSystemLogDto>();

            // Both filters are JSON arrays of long ids. The same pair is read the same way in the
            // three maps from this entity: DTO, edit input and info.
            configuration.CreateMap<SosAperturacionOperacionCuentaPersonConfig, SosAperturacionOperacionCuentaPersonConfigDto>()
                   .ForMember(x => x.TipoRelacionFilter, opt => opt.MapFrom((s, d) => s?.SerializedTipoRelacionFilter.DeserializeFromJson(Array.Empty<long>())))
            .ForMember(x => x.TipoFirmanteFilter, opt => opt.MapFrom((s, d) => s?.SerializedTipoFirmanteFilter.DeserializeFromJson(Array.Empty<long>())));

            // Edit-input copy of the two JSON filters.
            configuration.CreateMap<SosAperturacionOperacionCuentaPersonConfig, SosAperturacionOperacionCuentaPersonConfigEditInput>()
                   .ForMember(x => x.TipoRelacionFilter, opt => opt.MapFrom((s, d) => s?.SerializedTipoRelacionFilter.DeserializeFromJson(Array.Empty<long>())))
            .ForMember(x => x.TipoFirmanteFilter, opt => opt.MapFrom((s, d) => s?.SerializedTipoFirmanteFilter.DeserializeFromJson(Array.Empty<long>())));

            // The info type reads the same two filters.
            configuration.CreateMap<SosAperturacionOperacionCuentaPersonConfig, SosAperturacionOperacionCuentaPersonInfo>()
                   .ForMember(x => x.TipoRelacionFilter, opt => opt.MapFrom((s, d) => s?.SerializedTipoRelacionFilter.DeserializeFromJson(Array.Empty<long>())))
            .ForMember(x => x.TipoFirmanteFilter, opt => opt.MapFrom((s, d) => s?.SerializedTipoFirmanteFilter.DeserializeFromJson(Array.Empty<long>())));

            // The edit screens (GetAperturacionOperacionCuentaPersonForEdit, GetCaptureConfigForEdit):
            // the setting with the pick lists of its screen, read for the setting's tenant; the
            // capture screen's are those of GetSosCaptureConfigurationAsync.
            configuration.CreateMap<SosAperturacionOperacionCuentaPersonConfig, SosAperturacionOperacionCuentaPersonConfigEditDto>()
                   .ForMember(x => x.Item, opt => opt.MapFrom(s => s))
                   .ForMember(x => x.Empresas, opt => opt.MapFrom((s, d) => With((IRepository<Empresa> r) => r.GetAll().AsNoTracking().Where(x => x.TenantId == s.TenantId && !x.IsDeleted).OrderBy(x => x.Name).ToArray())))
                   .ForMember(x => x.TiposRelaciones, opt => opt.MapFrom((s, d) => Descriptives(s.TenantId, "Sos.TipoRelacionCuentaPerson")))
                   .ForMember(x => x.TiposFirmantes, opt => opt.MapFrom((s, d) => Descriptives(s.TenantId, "Sos.TipoFirmanteCuentaPerson")));

            // ConvertUsing replaces member mapping entirely. A null source gives null. Otherwise
            // only s.Id is used: the service rebuilds the DTO through
            // GetSosCaptureConfigurationAsync, and the caller blocks on GetResult. The block makes
            // the result exist before With releases the service.
            configuration.CreateMap<SosCaptureConfiguration, SosCaptureConfigurationEditDto>()
                   .ConvertUsing((s, d) => s == null ? null : With((ISosParametrizationApplicationService service) => service.GetSosCaptureConfigurationAsync(new SosCaptureConfigurationInputDto { Id = s.Id }).GetAwaiter().GetResult()));


            // Plain maps by matching member names, through the shorter operation types below.
            configuration.CreateMap<Alyc.SosAlycBoleto, SosAlycBoletoDto>();
            configuration.CreateMap<Alyc.SosAlycOperacion, SosAlycOperacionDto>();
            configuration.CreateMap<Banking.SosBankingOperacion, SosBankingOperacionDto>();
            configuration.CreateMap<Sgr.SosSgrOperacion, SosSgrOperacionDto>();
            // The case map copies members by name only.
            configuration.CreateMap<SosCase, SosCaseDto>();

            // Import configurations and alert ids are read with empty arrays as the argument.
            // RiskMatrixConfiguration and Schedule call the generic DeserializeFromJson with no
            // argument at all.
            configuration.CreateMap<SosCaptureConfiguration, SosCaptureConfigurationDto>()
                    .ForMember(x => x.ImportConfigurations, opt => opt.MapFrom((s, d) => s?.SerializedImportConfigurations.DeserializeFromJson(Array.Empty<SosCaptureConfigurationImportCnfg>())))
                    .ForMember(x => x.AlertConfigurations, opt => opt.MapFrom((s, d) => s?.SerializedAlertConfigurations.DeserializeFromJson(Array.Empty<long>())))
                    .ForMember(x => x.RiskMatrixConfiguration, opt => opt.MapFrom((s, d) => s?.SerializedRiskMatrixConfiguration.DeserializeFromJson<SosCaptureConfigurationRiskMatrixCnfg>()))
                    .ForMember(x => x.Schedule, opt => opt.MapFrom((s, d) => s?.SerializedScheduleConfiguration.DeserializeFromJson<Agent.ScheduleBase>()));

            // Edit-input copy of the four capture JSON members, read the same way as the DTO map
            // above.
            configuration.CreateMap<SosCaptureConfiguration, SosCaptureConfigurationEditInput>()
                      .ForMember(x => x.ImportConfigurations, opt => opt.MapFrom((s, d) => s?.SerializedImportConfigurations.DeserializeFromJson(Array.Empty<SosCaptureConfigurationImportCnfg>())))
                    .ForMember(x => x.AlertConfigurations, opt => opt.MapFrom((s, d) => s?.SerializedAlertConfigurations.DeserializeFromJson(Array.Empty<long>())))
                    .ForMember(x => x.RiskMatrixConfiguration, opt => opt.MapFrom((s, d) => s?.SerializedRiskMatrixConfiguration.DeserializeFromJson<SosCaptureConfigurationRiskMatrixCnfg>()))
                    .ForMember(x => x.Schedule, opt => opt.MapFrom((s, d) => s?.SerializedScheduleConfiguration.DeserializeFromJson<Agent.ScheduleBase>()));

            // Plain maps by matching member names for the remaining operation, account, currency
            // and threshold types.
            configuration.CreateMap<Concesionarios.SosConcesionariosOperacion, SosConcesionariosOperacionDto>();
            configuration.CreateMap<Universal.SosCuenta, SosCuentaDto>();
            configuration.CreateMap<Universal.SosCuenta, SosCuentaEditInput>();
            configuration.CreateMap<Universal.SosCuentaPerson, SosCuentaPersonDto>();
            configuration.CreateMap<Universal.SosCuentaPerson, SosCuentaPersonEditInput>();
            // The currency map copies members by name only.
            configuration.CreateMap<SosMoneda, SosMonedaDto>();


            // Plain map by matching member names.
            configuration.CreateMap<Psp.SosPspOperacion, SosPspOperacionDto>();
            configuration.CreateMap<SosUmbral, SosUmbralDto>();
            // DTO and edit input for thresholds both copy members by name.
            configuration.CreateMap<SosUmbral, SosUmbralEditInput>();
            configuration.CreateMap<Cva.SosCvaOperacion, SosCvaOperacionDto>();
        }

        /// <summary>
        /// The tenant's undeleted descriptive values of the partition, by description.
        /// </summary>
        private static Descriptive[] Descriptives(int tenantId, string partitionKey) =>
            With((IRepository<Descriptive, long> r) => r.GetAll().AsNoTracking()
                .Where(x => x.PartitionKey == partitionKey && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToArray());

        /// <summary>
        /// Runs the function on the service, resolved for it and released after.
        /// </summary>
        private static TResult With<TService, TResult>(Func<TService, TResult> function)
        {
            // The using declaration releases the resolved service when With returns. Callers
            // therefore have to finish their work inside function, which is why the repository
            // queries end in ToArray rather than returning a deferred query.
            using var service = IocManager.Instance.ResolveAsDisposable<TService>();
            // Returns whatever the function produced. Because the function runs before the
            // release, its result no longer needs the service.
            return function(service.Object);
        }
    }
}
