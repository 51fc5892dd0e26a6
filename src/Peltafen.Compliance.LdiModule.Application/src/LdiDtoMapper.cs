/*
 * Registers the AutoMapper maps that turn the module's entities into transfer, edit and list
 * objects, plus a few maps from edit inputs back to entities. Members kept as stored JSON text,
 * such as alert settings, hits, labels and search sources, are filled by value resolvers. Members
 * that this mapping must not fill or overwrite are ignored. CreateMappings must run on the
 * configuration before any of these maps is used, because AutoMapper fails at run time when asked
 * to map a type pair whose map was never created.
 */
using Abp.AutoMapper;
using AutoMapper;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.LdiModule.Alerts;
using Peltafen.Compliance.LdiModule.Batch;
using Peltafen.Compliance.LdiModule.Configuration;
using Peltafen.Compliance.LdiModule.Evaluations;
using Peltafen.Compliance.LdiModule.Host;
using Peltafen.Compliance.LdiModule.Search;
using Peltafen.Compliance.LdiModule.SearchEngines;

namespace Peltafen.Compliance.LdiModule
{
    /// <summary>
    /// Holds no state, and the CreateMap calls can come in any order, because AutoMapper resolves
    /// maps only once the configuration is built.
    /// </summary>
    internal static class LdiDtoMapper
    {
        /// <summary>
        /// Stored JSON columns are mapped through resolvers; plain members map by name.
        /// </summary>
        public static void CreateMappings(IMapperConfigurationExpression configuration)
        {
            // Maps purely by matching member names.
            configuration.CreateMap<User, UserListDto>();
            // An unreadable stored value leaves SourceKindAlertConfiguration null instead of
            // failing the whole map.
            configuration.CreateMap<BatchControlConfig, BatchControlConfigDto>()
                .ForMember(x => x.SourceKindAlertConfiguration, opt => opt.MapFrom<BatchControlConfigDtoSourceKindAlertConfigurationValueResolver>())
            ;
            // The edit input has its own resolver type, separate from the one used for the
            // transfer object.
            configuration.CreateMap<BatchControlConfig, BatchControlConfigEditInput>()
                .ForMember(x => x.SourceKindAlertConfiguration, opt => opt.MapFrom<BatchControlConfigEditInputSourceKindAlertConfigurationValueResolver>())
            ;
            // The search configuration of a batch record comes from a resolver, not from a member
            // with a matching name.
            configuration.CreateMap<BatchControlRecord, BatchControlRecordDto>()
                .ForMember(x => x.SearchConfiguration, opt => opt.MapFrom<BatchControlRecordDtoBatchSearchConfigurationValueResolver>())
            ;
            configuration.CreateMap<Evaluation, EvaluationDto>();
            configuration.CreateMap<EvaluationBulletin, EvaluationBulletinDto>()
                .ForMember(x => x.Labels, opt => opt.MapFrom<EvaluationBulletinLabelsValueResolver>())
            ;
            // A hit that cannot be read becomes null, while absent labels become an empty array.
            configuration.CreateMap<EvaluationMatch, EvaluationMatchDto>()
                .ForMember(x => x.Hit, opt => opt.MapFrom<EvaluationMatchHitValueResolver>())
                .ForMember(x => x.Labels, opt => opt.MapFrom<EvaluationMatchLabelsValueResolver>())
            ;
            // Evaluation is taken from EvaluationResult because the names differ. Hit and labels
            // are read the same way as for EvaluationMatchDto, so both targets carry the same
            // values.
            configuration.CreateMap<EvaluationMatch, OnLineEvaluationInputMatch>()
                .ForMember(x => x.Hit, opt => opt.MapFrom<OnLineEvaluationInputMatchHitValueResolver>())
                .ForMember(x => x.Labels, opt => opt.MapFrom<OnLineEvaluationInputMatchLabelsValueResolver>())
                .ForMember(x => x.Evaluation, opt => opt.MapFrom(x => x.EvaluationResult))
            ;
            configuration.CreateMap<HostBulletinsCountry, HostBulletinsCountryDto>();
            configuration.CreateMap<HostBulletinsCountryRegion, HostBulletinsCountryRegionDto>();
            configuration.CreateMap<HostBulletinsTerm, HostBulletinsTermDto>(); 
            // One entity type maps to five targets, and each is a separate map that is configured
            // by names alone.
            configuration.CreateMap<HostSource, HostSourceDto>();
            configuration.CreateMap<HostSource, HostSourceEditInput>();
            configuration.CreateMap<HostSource, HostSourceListOutput>();
            configuration.CreateMap<HostSource, ClientSourceEditInput>();
            configuration.CreateMap<HostSource, ClientSourceListOutput>();
            configuration.CreateMap<HostSourceKind, HostSourceKindDto>();
            // These reverse maps copy each member with a matching name from the edit input onto
            // the entity.
            configuration.CreateMap<HostSourceEditInput, HostSource>();
            configuration.CreateMap<HostSourceKindEditInput, HostSourceKind>();
            configuration.CreateMap<PersonControlRecord, PersonControlRecordDto>();
            // Each resolver returns null when its text is absent or is not valid JSON. Sources
            // then stay null, not an empty array.
            configuration.CreateMap<SearchConfiguration, SearchConfigurationDto>()
                .ForMember(x => x.Sources, opt => opt.MapFrom<HostSourceDtoValueResolver>())
                .ForMember(x => x.BulletinsSearchConfig, opt => opt.MapFrom<HostBulletinsSearchConfigurationDtoValueResolver>())
            ;
            // Sources and bulletin settings are skipped here; they are not filled by this mapping.
            configuration.CreateMap<SearchConfiguration, SearchConfigurationEditInput>()
                .ForMember(x => x.Sources, opt => opt.Ignore())
                .ForMember(x => x.BulletinsSearchConfig, opt => opt.Ignore())
            ;
            // The option's search settings are left unset by this mapping and must be filled
            // separately.
            configuration.CreateMap<SearchConfiguration, SearchConfigurationOption>()
                .ForMember(x => x.SourcesSearchConfiguration, opt => opt.Ignore())
                .ForMember(x => x.BulletinsSearchConfiguration, opt => opt.Ignore())
            ;
            // The serialized columns are skipped so mapping an edit input back never overwrites
            // the stored JSON text.
            configuration.CreateMap<SearchConfigurationEditInput, SearchConfiguration>()
                .ForMember(x => x.SerializedSources, opt => opt.Ignore())
                .ForMember(x => x.BulletinsSearchConfig, opt => opt.Ignore())
            ;
            // The alert settings are read with enums taken by name, and any failure leaves
            // Configuration null.
            configuration.CreateMap<SourceKindBatchControlAlert, SourceKindBatchControlAlertDto>()
                .ForMember(x => x.Configuration, opt => opt.MapFrom<SourceKindBatchControlAlertDtoConfigurationValueResolver>());
            ;
            configuration.CreateMap<SourceKindBatchControlAlertAttachment, SourceKindBatchControlAlertAttachmentDto>();
            // Maps by member names only.
            configuration.CreateMap<Tag, TagDto>();
        }
    }
}
