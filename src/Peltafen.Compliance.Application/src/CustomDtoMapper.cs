/*
 * Registers AutoMapper type maps between the compliance domain entities, ABP framework types and
 * the DTOs and edit inputs that the application layer hands out and accepts. A single
 * configuration method declares every source and destination pair on the configuration expression
 * it is given. Most pairs are convention maps that match members by name, and many add ReverseMap
 * to get the opposite direction as well. The rest override single members: they flatten navigation
 * properties, ignore members, use resolver types, or parse JSON text columns into typed objects.
 * The two helper methods at the end supply MapFrom delegates for the API import configuration
 * maps. No mapping happens here; the maps are used later by the mapper built from this
 * configuration.
 */
using AutoMapper;
using System.Linq;
using Abp.Application.Editions;
using Abp.Application.Features;
using Abp.Auditing;
using Abp.Authorization;
using Abp.Authorization.Users;
using Abp.DynamicEntityProperties;
using Abp.EntityHistory;
using Abp.Localization;
using Abp.Notifications;
using Abp.Organizations;
using Abp.UI.Inputs;
using Abp.Webhooks;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Auditing.Dto;
using Peltafen.Compliance.Authorization.Delegation;
using Peltafen.Compliance.Authorization.Roles;
using Peltafen.Compliance.Authorization.Roles.Dto;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Authorization.Users.Delegation.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Authorization.Users.Importing.Dto;
using Peltafen.Compliance.Authorization.Users.Profile.Dto;
using Peltafen.Compliance.Chat;
using Peltafen.Compliance.Chat.Dto;
using Peltafen.Compliance.DynamicEntityProperties.Dto;
using Peltafen.Compliance.People.Suppliers;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data.Capture;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.Data.DynamicForms.Configuration;
using Peltafen.Compliance.Data.Export;
using Peltafen.Compliance.Documents;
using Peltafen.Compliance.Documents.Dto;
using Peltafen.Compliance.Editions;
using Peltafen.Compliance.Editions.Dto;
using Peltafen.Compliance.Friendships;
using Peltafen.Compliance.Friendships.Cache;
using Peltafen.Compliance.Friendships.Dto;
using Peltafen.Compliance.Grids;
using Peltafen.Compliance.Grids.Dto;
using Peltafen.Compliance.Localization.Dto;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.MultiTenancy.Dto;
using Peltafen.Compliance.MultiTenancy.HostDashboard.Dto;
using Peltafen.Compliance.MultiTenancy.Payments;
using Peltafen.Compliance.MultiTenancy.Payments.Dto;
using Peltafen.Compliance.Notifications.Dto;
using Peltafen.Compliance.Organizations.Dto;
using Peltafen.Compliance.OrganizationUnitEx;
using Peltafen.Compliance.Parameterization;
using Peltafen.Compliance.Parameterization.Dto;
using Peltafen.Compliance.Parameterization.Dto.Geo;
using Peltafen.Compliance.Parameterization.Geo;
using Peltafen.Compliance.People;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.People.DueDilligence;
using Peltafen.Compliance.People.Externals;
using Peltafen.Compliance.People.Structures;
using Peltafen.Compliance.Sessions.Dto;
using Peltafen.Compliance.Authorization.Accounts.Dto;
using Peltafen.Compliance.Authorization.Permissions.Dto;
using Peltafen.Compliance.RiskMatrix.Operational;
using Peltafen.Compliance.RiskMatrix.Parametrization;
using Peltafen.Compliance.WebHooks.Dto;
using Peltafen.Compliance.Workflows;



namespace Peltafen.Compliance
{
    internal static partial class CustomDtoMapper
    {
        /// <summary>
        /// Only declares maps, so it has to run while the mapper configuration is being built,
        /// before any Map call needs one of these pairs. Maps without ForMember rely on
        /// AutoMapper's name matching, which also flattens: a destination member named like XName
        /// is read from the source path X.Name.
        /// </summary>
        public static void CreateMappings(IMapperConfigurationExpression configuration)
        {
            // Each concrete input type gets its own map so that the Include calls on the
            // IInputType map below can dispatch to it. When a CheckboxInputType arrives typed as
            // IInputType, AutoMapper applies the derived map's configuration.
            configuration.CreateMap<CheckboxInputType, FeatureInputTypeDto>();
            configuration.CreateMap<SingleLineStringInputType, FeatureInputTypeDto>();
            configuration.CreateMap<ComboboxInputType, FeatureInputTypeDto>();
            configuration.CreateMap<IInputType, FeatureInputTypeDto>()
                .Include<CheckboxInputType, FeatureInputTypeDto>()
                .Include<SingleLineStringInputType, FeatureInputTypeDto>()
                .Include<ComboboxInputType, FeatureInputTypeDto>();

            // Uses the same base and derived pattern as the input types. A source typed as
            // ILocalizableComboboxItemSource whose runtime type is
            // StaticLocalizableComboboxItemSource goes through the derived map.
            configuration.CreateMap<StaticLocalizableComboboxItemSource, LocalizableComboboxItemSourceDto>();
            configuration.CreateMap<ILocalizableComboboxItemSource, LocalizableComboboxItemSourceDto>()
                .Include<StaticLocalizableComboboxItemSource, LocalizableComboboxItemSourceDto>();

            // Items follow the same interface-to-concrete pattern as the item sources above.
            configuration.CreateMap<LocalizableComboboxItem, LocalizableComboboxItemDto>();
            configuration.CreateMap<ILocalizableComboboxItem, LocalizableComboboxItemDto>()
                .Include<LocalizableComboboxItem, LocalizableComboboxItemDto>();

            //Chat
            configuration.CreateMap<ChatMessage, ChatMessageDto>();
            configuration.CreateMap<ChatMessage, ChatMessageExportDto>();

            //Feature
            configuration.CreateMap<FlatFeatureSelectDto, Feature>().ReverseMap();
            configuration.CreateMap<Feature, FlatFeatureDto>();

            //Role
            configuration.CreateMap<RoleEditDto, Role>().ReverseMap();
            configuration.CreateMap<Role, RoleListDto>();

            //User
            configuration.CreateMap<UserRole, UserListRoleDto>();

            //Edition
            configuration.CreateMap<EditionEditDto, SubscribableEdition>().ReverseMap();
            // EditionCreateDto maps only toward the entity. The edit and select DTOs around it
            // also carry ReverseMap, so entities can be turned back into those DTOs.
            configuration.CreateMap<EditionCreateDto, SubscribableEdition>();
            configuration.CreateMap<EditionSelectDto, SubscribableEdition>().ReverseMap();
            configuration.CreateMap<SubscribableEdition, EditionInfoDto>();
            // The base Edition map includes the SubscribableEdition map. When an Edition reference
            // actually holds a SubscribableEdition, the subscribable map is used, so members found
            // only on that subtype still reach EditionInfoDto.
            configuration.CreateMap<Edition, EditionInfoDto>().Include<SubscribableEdition, EditionInfoDto>();
            configuration.CreateMap<SubscribableEdition, EditionListDto>();
            configuration.CreateMap<Edition, EditionEditDto>();
            // Copies same-named members from a base Edition into the subtype. Members that exist
            // only on SubscribableEdition keep the destination's existing or default values.
            configuration.CreateMap<Edition, SubscribableEdition>();
            configuration.CreateMap<Edition, EditionSelectDto>();


            //Payment
            configuration.CreateMap<SubscriptionPaymentDto, SubscriptionPayment>().ReverseMap();
            configuration.CreateMap<SubscriptionPaymentListDto, SubscriptionPayment>().ReverseMap();
            configuration.CreateMap<SubscriptionPayment, SubscriptionPaymentInfoDto>();

            //Permission
            configuration.CreateMap<Permission, FlatPermissionDto>();
            configuration.CreateMap<Permission, FlatPermissionWithLevelDto>();

            //Language
            configuration.CreateMap<ApplicationLanguage, ApplicationLanguageEditDto>();

            configuration.CreateMap<ApplicationLanguage, ApplicationLanguageListDto>();
            configuration.CreateMap<NotificationDefinition, NotificationSubscriptionWithDisplayNameDto>();

            // The names have opposite meanings and would not match by convention, so IsEnabled is
            // set to the negation of IsDisabled. A language with IsDisabled true maps to IsEnabled
            // false.
            configuration.CreateMap<ApplicationLanguage, ApplicationLanguageEditDto>()
                .ForMember(ldto => ldto.IsEnabled, options => options.MapFrom(l => !l.IsDisabled));

            //Tenant
            configuration.CreateMap<Tenant, RecentTenant>();
            configuration.CreateMap<Tenant, TenantLoginInfoDto>();
            configuration.CreateMap<Tenant, TenantListDto>();
            configuration.CreateMap<Tenant, TenantWithLastUsageDto>();
            configuration.CreateMap<TenantEditDto, Tenant>().ReverseMap();
            configuration.CreateMap<CurrentTenantInfoDto, Tenant>().ReverseMap();

            //User
            configuration.CreateMap<User, UserEditDto>() 
                .ForMember(dto => dto.Password, options => options.Ignore())
                .ReverseMap()
                .ForMember(user => user.Password, options => options.Ignore());
            // In the UserEditDto map above, Password is ignored in both directions. Neither
            // reading a user into the DTO nor applying an edit back onto User copies a password
            // through the mapper.
            configuration.CreateMap<User, UserLoginInfoDto>();
            configuration.CreateMap<User, UserListDto>();
            configuration.CreateMap<User, ChatUserDto>();
            configuration.CreateMap<User, OrganizationUnitUserListDto>();
            configuration.CreateMap<Role, OrganizationUnitRoleListDto>();
            // The profile edit and login attempt maps both use ReverseMap. An edited profile can
            // therefore be mapped onto a User, and a user can be read back into the DTO.
            configuration.CreateMap<CurrentUserProfileEditDto, User>().ReverseMap();
            configuration.CreateMap<UserLoginAttemptDto, UserLoginAttempt>().ReverseMap();
            configuration.CreateMap<ImportUserDto, User>();
            configuration.CreateMap<User, DocumentUserDto>();
            // UserDisplayName comes from the UserNameDtoValueResolver type, which AutoMapper
            // creates when the map runs. The other UserNameDto members still match by name.
            configuration.CreateMap<User, UserNameDto>()
                .ForMember(dto => dto.UserDisplayName, opt => opt.MapFrom<UserNameDtoValueResolver>());
            
            //Audit Logs
            configuration.CreateMap<AuditLog, AuditLogListDto>();
            configuration.CreateMap<EntityChange, EntityChangeListDto>();
            configuration.CreateMap<EntityPropertyChange, EntityPropertyChangeDto>();

            //Friendship
            configuration.CreateMap<Friendship, FriendDto>();
            // A FriendDto can be built either from the Friendship entity or from a
            // FriendCacheItem, and both maps match by member name.
            configuration.CreateMap<FriendCacheItem, FriendDto>();

            //OrganizationUnit
            configuration.CreateMap<OrganizationUnit, OrganizationUnitDto>();
            configuration.CreateMap<OrganizationUnit, OrganizationUnitWithLevelDto>();
            configuration.CreateMap<OrganizationUnitDetails, OrganizationUnitDetailsDto>();
            configuration.CreateMap<OrganizationUnitUserPosition, OrganizationUnitUserPositionDto>();
            configuration.CreateMap<UserPosition, UserPositionDto>();
            configuration.CreateMap<Level, LevelDto>();

            //Webhooks
            configuration.CreateMap<WebhookSubscription, GetAllSubscriptionsOutput>();
            // Flattens each send attempt with its parent event: WebhookName and Data are read
            // through the WebhookEvent navigation. These are expression-based MapFrom paths, so a
            // null WebhookEvent leaves both members null instead of throwing.
            configuration.CreateMap<WebhookSendAttempt, GetAllSendAttemptsOutput>()
                .ForMember(webhookSendAttemptListDto => webhookSendAttemptListDto.WebhookName,
                    options => options.MapFrom(l => l.WebhookEvent.WebhookName))
                .ForMember(webhookSendAttemptListDto => webhookSendAttemptListDto.Data,
                    options => options.MapFrom(l => l.WebhookEvent.Data));

            // The per-event variant has no event-derived member rules and relies on name matching
            // alone.
            configuration.CreateMap<WebhookSendAttempt, GetAllSendAttemptsOfWebhookEventOutput>();

            //DynamicEntityProperty

            configuration.CreateMap<DynamicProperty, DynamicPropertyDto>().ReverseMap();
            configuration.CreateMap<DynamicPropertyValue, DynamicPropertyValueDto>().ReverseMap();
            // If IsLocalizableString reports DynamicPropertyName's DisplayName as localizable, the
            // value is passed through L. Otherwise it is copied unchanged. Either way it is read
            // through the DynamicProperty navigation.
            configuration.CreateMap<DynamicEntityProperty, DynamicEntityPropertyDto>()
                .ForMember(dto => dto.DynamicPropertyName,
                    options => options.MapFrom(entity => entity.DynamicProperty.DisplayName.IsLocalizableString() ? L(entity.DynamicProperty.DisplayName) : entity.DynamicProperty.DisplayName));
            // Mapping back into the entity is a plain name-matching map, and DynamicPropertyName
            // has no rule of its own in this direction.
            configuration.CreateMap<DynamicEntityPropertyDto, DynamicEntityProperty>();
            configuration.CreateMap<DynamicEntityPropertyValue, DynamicEntityPropertyValueDto>().ReverseMap();


            // UserDelegation
            configuration.CreateMap<CreateUserDelegationDto, UserDelegation>();

            // Agent
            configuration.CreateMap<Peltafen.Compliance.Agent.TaskStatus, Peltafen.Compliance.Agent.TaskStatusDto>();

            // Commons
            configuration.CreateMap<Descriptive, DescriptiveDto>();
            // Each commons entity gets a read DTO map and an edit-input map. Within this method,
            // only Empresa and Sucursal also map their edit inputs back onto the entity.
            configuration.CreateMap<Descriptive, DescriptiveEditInput>();
            configuration.CreateMap<Empresa, EmpresaDto>();
            configuration.CreateMap<Empresa, EmpresaEditInput>();
            configuration.CreateMap<EmpresaEditInput, Empresa>();
            configuration.CreateMap<Pais, PaisDto>();
            configuration.CreateMap<Pais, PaisEditInput>();
            configuration.CreateMap<Provincia, ProvinciaDto>();
            configuration.CreateMap<Provincia, ProvinciaEditInput>();
            configuration.CreateMap<Sucursal, SucursalDto>();
            configuration.CreateMap<Sucursal, SucursalEditInput>();
            configuration.CreateMap<SucursalEditInput, Sucursal>();


            // Data
            configuration.CreateMap<DynamicFormConfig, DynamicFormConfigDto>()
                .ForMember(p => p.Configuration, opt => opt.MapFrom<DynForm>((s, d) =>
                {
                    // Configuration is rebuilt from the JSON in SerializedConfiguration every time
                    // this map runs. DeserializeFromJson is called with a newly created DynForm on
                    // each call.
                    return s.SerializedConfiguration.DeserializeFromJson(new DynForm());
                }));

            configuration.CreateMap<DynamicFormConfig, DynamicFormConfigEditInput>()
                .ForMember(p => p.Configuration, opt => opt.MapFrom<DynForm>((s, d) =>
                {
                    // The edit-input map repeats the same deserialization, so both destination
                    // shapes expose the parsed form rather than the raw text.
                    return s.SerializedConfiguration.DeserializeFromJson(new DynForm());
                }));

            // Data > Export
            configuration.CreateMap<ExportConfiguration, ExportConfigurationDto>();
            // Data > Capture
            configuration.CreateMap<ImportConfiguration, ImportConfigurationDto>();
            // ImportConfiguration and Schedule come from dedicated resolver types instead of name
            // matching. Every other member of the edit input still matches by name.
            configuration.CreateMap<ImportConfiguration, PlainTextImportConfigurationEditInput>()
                .ForMember(dto => dto.ImportConfiguration, opt => opt.MapFrom<ImportConfigurationImportConfigurationValueResolver>())
                .ForMember(dto => dto.Schedule, opt => opt.MapFrom<ImportConfigurationScheduleValueResolver>());

            // The API variant passes MapApiImportConfiguration as a method group. The method group
            // fits MapFrom's delegate, which takes the source and the destination.
            configuration.CreateMap<ImportConfigurationApi, ImportConfigurationApiDto>()
                .ForMember(dto => dto.ImportConfiguration, opt => opt.MapFrom<ApiImportConfiguration>(MapApiImportConfiguration));
            // The edit input needs its own helper because the delegate's destination type differs.
            // Both helpers parse the same serialized column into the same type.
            configuration.CreateMap<ImportConfigurationApi, ApiImportConfigurationEditInput>()
            .ForMember(dto => dto.ImportConfiguration, opt => opt.MapFrom<ApiImportConfiguration>(MapApiImportConfigurationEditInput));

            // Documents
            configuration.CreateMap<Document, DocumentDto>();
            configuration.CreateMap<UserTest, UserTestDto>();
            configuration.CreateMap<DocumentDefinition, DocumentDefinitionDto>();
            // The three user lists on DocumentTypeDto are ignored. Mapping leaves them at their
            // default or prior values, and configuration validation does not report them as
            // unmapped.
            configuration.CreateMap<DocumentType, DocumentTypeDto>()
                .ForMember(dto => dto.UsersEditors, options => options.Ignore())
                .ForMember(dto => dto.UsersPublishers, options => options.Ignore())
                .ForMember(dto => dto.UsersValidators, options => options.Ignore());
            configuration.CreateMap<DocumentTestAnswerDefinition, DocumentTestAnswerDefinitionDto>();
            configuration.CreateMap<DocumentTestQuestionDefinition, DocumentTestQuestionDefinitionDto>();
            // Test question and answer definitions map in both directions through separate
            // CreateMap calls. Edited DTOs can therefore be written back into the entities.
            configuration.CreateMap<DocumentTestAnswerDefinitionDto, DocumentTestAnswerDefinition>();
            configuration.CreateMap<DocumentTestQuestionDefinitionDto, DocumentTestQuestionDefinition>();
            configuration.CreateMap<UserTestAnswerSelected, UserTestAnswerSelectedDto>();
            configuration.CreateMap<UserTestAnswerSelectedDto, UserTestAnswerSelected>();

            // Flattens the link from its User navigation: name, surname, email, id and user name
            // all come from that user. These are expression-based paths, so a null User leaves
            // them at their default values instead of throwing.
            configuration.CreateMap<UserDocumentType, UserDocumentTypeDto>()
                .ForMember(dto => dto.Name, c => c.MapFrom(source => source.User.Name))
                .ForMember(dto => dto.Surname, c => c.MapFrom(source => source.User.Surname))
                .ForMember(dto => dto.EmailAddress, c => c.MapFrom(source => source.User.EmailAddress))
                .ForMember(dto => dto.UserId, c => c.MapFrom(source => source.User.Id))
                .ForMember(dto => dto.UserName, c => c.MapFrom(source => source.User.UserName));

            // Parameterizetion Geo
            configuration.CreateMap<Country, CountryDto>().ReverseMap();
            configuration.CreateMap<State, StateDto>().ReverseMap();
            configuration.CreateMap<City, CityDto>().ReverseMap();

            configuration.CreateMap<Currency, CurrencyDto>().ReverseMap();
            
            // CountryId is read from the parent Regulation. The remaining IvaConditionDto members
            // match RegulationParameter by name.
            configuration.CreateMap<RegulationParameter, IvaConditionDto>()
                .ForMember(dto => dto.CountryId, c => c.MapFrom(source => source.Regulation.CountryId));

            // Create and update inputs map only toward the entities. CreateIvaConditionInput
            // targets RegulationParameter, the same entity that is read out as IvaConditionDto
            // above.
            configuration.CreateMap<CreateCountryInput, Country>();
            configuration.CreateMap<CreateStateInput, State>();
            configuration.CreateMap<CreateCityInput, City>();
            configuration.CreateMap<CreateCurrencyInput, Currency>();
            configuration.CreateMap<CreateIvaConditionInput, RegulationParameter>();
            configuration.CreateMap<UpdateCountryInput, Country>();
            configuration.CreateMap<UpdateStateInput, State>();
            configuration.CreateMap<UpdateCityInput, City>();
            configuration.CreateMap<UpdateCurrencyInput, Currency>();

            // People
            configuration.CreateMap<CorporateStructure, CorporateStructureDto>();
            configuration.CreateMap<CorporateStructure, CorporateStructureEditInput>();
            configuration.CreateMap<Customer, CustomerDto>();
            configuration.CreateMap<CustomerDocument, CustomerDocumentDto>();
            configuration.CreateMap<CustomerDocument, CustomerDocumentEditInput>();
            configuration.CreateMap<CustomerKyc, CustomerKycDto>();
            configuration.CreateMap<CustomerListView, CustomerListViewDto>();
            configuration.CreateMap<Domicilio, DomicilioDto>();
            // Domicilio maps both ways through two explicit maps instead of ReverseMap.
            configuration.CreateMap<DomicilioDto, Domicilio>();
            configuration.CreateMap<DueDilligenceProcess, DueDilligenceProcessDto>();
            configuration.CreateMap<DueDilligenceProcessStep, DueDilligenceProcessStepDto>();
            configuration.CreateMap<ExternalPersonListView, ExternalPersonListViewDto>();
            configuration.CreateMap<IdentificationType, IdentificationTypeDto>().ReverseMap();
            configuration.CreateMap<IdentificationType, IdentificationTypeEditInput>();

            configuration.CreateMap<Person, PersonDto2>();
            configuration.CreateMap<Person, PersonEditInput>();
            configuration.CreateMap<PersonActividad, PersonActividadDto>();
            configuration.CreateMap<PersonActividad, PersonActividadEditInput>();

            configuration.CreateMap<Supplier, SupplierDto>();
            // Copies identity fields from the linked Person. Each lambda uses ?., so a supplier
            // with no Person gets null for every one of these members instead of throwing. For a
            // supplier whose Person has Name "X", the edit input's Name is "X".
            configuration.CreateMap<Supplier, SupplierEditInput>()
                .ForMember(p => p.Identification, opt => opt.MapFrom((s, d) => { return s.Person?.Identification; }))
                .ForMember(p => p.IdentificationTypeId, opt => opt.MapFrom((s, d) => { return s.Person?.IdentificationTypeId; }))
                .ForMember(p => p.EmpresaId, opt => opt.MapFrom((s, d) => { return s.Person?.EmpresaId; }))
                .ForMember(p => p.PersonType, opt => opt.MapFrom((s, d) => { return s.Person?.PersonType; }))
                .ForMember(p => p.Name, opt => opt.MapFrom((s, d) => { return s.Person?.Name; }))
                .ForMember(p => p.IdTributaria, opt => opt.MapFrom((s, d) => { return s.Person?.IdTributaria; }))
                .ForMember(p => p.EmpresaId, opt => opt.MapFrom((s, d) => { return s.Person?.EmpresaId; }))
                .ForMember(p => p.SucursalTransId, opt => opt.MapFrom((s, d) => { return s.Person?.SucursalTransId; }));

            configuration.CreateMap<SupplierBankAccount, SupplierBankAccountDto>();
            configuration.CreateMap<SupplierBankAccount, SupplierBankAccountEditInput>();
            configuration.CreateMap<SupplierDocument, SupplierDocumentDto>();
            configuration.CreateMap<SupplierDocument, SupplierDocumentEditInput>();

            configuration.CreateMap<SupplierDueDilligenceProcess, SupplierDueDilligenceProcessDto>();
            configuration.CreateMap<SupplierListView, SupplierListViewDto>();

            // RiskMatrix > Parameterization
            configuration.CreateMap<MatrixConfiguration, MatrixConfigurationDto>();
            // Each of the four lists parses the whole SerializedConcepts text again, so the text
            // is deserialized four times per mapping. Each list keeps only items whose runtime
            // type is exactly its concept class; a subclass would match none of the lists.
            // Example: a stored collection of a direct, a range and another direct concept.
            // DirectConcepts gets two items, RangeConcepts gets one, and FunctionConcepts and
            // ListConcepts stay empty.
            configuration.CreateMap<MatrixConfiguration, MatrixConfigurationEditInput>()
                .ForMember(p => p.DirectConcepts, opt => opt.MapFrom((s, d) => { return s.SerializedConcepts.DeserializeConceptCollection().Where(x => typeof(DirectConcept).Equals(x.GetType())).Select(x => (DirectConcept)x).ToList(); }))
                .ForMember(p => p.FunctionConcepts, opt => opt.MapFrom((s, d) => { return s.SerializedConcepts.DeserializeConceptCollection().Where(x => typeof(FunctionConcept).Equals(x.GetType())).Select(x => (FunctionConcept)x).ToList(); }))
                .ForMember(p => p.ListConcepts, opt => opt.MapFrom((s, d) => { return s.SerializedConcepts.DeserializeConceptCollection().Where(x => typeof(ListConcept).Equals(x.GetType())).Select(x => (ListConcept)x).ToList(); }))
                .ForMember(p => p.RangeConcepts, opt => opt.MapFrom((s, d) => { return s.SerializedConcepts.DeserializeConceptCollection().Where(x => typeof(RangeConcept).Equals(x.GetType())).Select(x => (RangeConcept)x).ToList(); }));

            // RiskMatrix > Operational
            configuration.CreateMap<RiskAssessment, RiskAssessmentDto>();
            configuration.CreateMap<RiskAssessmentConcept, RiskAssessmentConceptDto>();
            // ScheduleConfiguration is parsed from SerializedScheduleConfiguration, with a new
            // ScheduleBase passed to DeserializeFromJson. The guard returns null for a null source
            // before the serialized text is read.
            configuration.CreateMap<RiskAssessmentBatchConfig, RiskAssessmentBatchConfigDto>()
                .ForMember(p => p.ScheduleConfiguration, opt => opt.MapFrom((s, d) =>
                {
                    if (s == null) return null;
                    return s.SerializedScheduleConfiguration.DeserializeFromJson(new ScheduleBase());
                }));
            // The edit input gets the same parsed schedule, behind the same null guard.
            configuration.CreateMap<RiskAssessmentBatchConfig, RiskAssessmentBatchConfigEditInput>()
                .ForMember(p => p.ScheduleConfiguration, opt => opt.MapFrom((s, d) =>
                {
                    if (s == null) return null;
                    return s.SerializedScheduleConfiguration.DeserializeFromJson(new ScheduleBase());
                }));

            // Workflows
            configuration.CreateMap<WorkflowDefinition, WorkflowDefinitionDto>();
            configuration.CreateMap<WorkflowDefinition, WorkflowDefinitionInfo>();
            configuration.CreateMap<WorkflowDefinitionOU, WorkflowDefinitionOUDto>();
            // OrganizationUnitName is read through a three-argument lambda that has no ?. guard.
            // The OrganizationUnit navigation has to be loaded when this map runs, or the lambda
            // throws.
            configuration.CreateMap<WorkflowDefinitionOU, WorkflowDefinitionOUInfo>()
                .ForMember(x => x.OrganizationUnitName, opt => opt.MapFrom((s, d, r) => s.OrganizationUnit.DisplayName));
            // Steps, choices and choice targets each map to a Dto shape and an Info shape by name
            // matching only.
            configuration.CreateMap<Step, StepDto>();
            configuration.CreateMap<Step, StepInfo>();
            configuration.CreateMap<Choice, ChoiceDto>();
            configuration.CreateMap<Choice, ChoiceInfo>();
            configuration.CreateMap<ChoiceTarget, ChoiceTargetDto>();
            configuration.CreateMap<ChoiceTarget, ChoiceTargetInfo>();
            configuration.CreateMap<WorkflowInstance, WorkflowInstanceDto>();
            configuration.CreateMap<Job, JobDto>();

            // Customizable grids 
            configuration.CreateMap<GridConfig, GridConfigDto>().ReverseMap();
            // CreatedBy on the DTO holds the creator's FullName, taken from the CreatedBy
            // navigation, rather than the navigation object itself.
            configuration.CreateMap<GridConfig, GridConfigDto>()
                .ForMember(dto => dto.CreatedBy, c => c.MapFrom(source => source.CreatedBy.FullName));
            configuration.CreateMap<GridConfig, GridConfigCreateDto>().ReverseMap();
            // The self-map lets Map(source, destination) copy one GridConfig's members onto
            // another existing GridConfig instance.
            configuration.CreateMap<GridConfig, GridConfig>();
            // The list DTO fills CreatedBy through the same FullName path.
            configuration.CreateMap<GridConfig, GridConfigListDto>()
                .ForMember(dto => dto.CreatedBy, c => c.MapFrom(source => source.CreatedBy.FullName));
            configuration.CreateMap<GridConfigUpdate, GridConfigUpdateDto>().ReverseMap();
        }

        /// <summary>
        /// Deserializes SerializedImportConfiguration from JSON, passing a new
        /// ApiImportConfiguration. The destination parameter is there only to match MapFrom's
        /// two-argument delegate, and the result depends only on s.
        /// </summary>
        internal static ApiImportConfiguration MapApiImportConfiguration(ImportConfigurationApi s, ImportConfigurationApiDto d)
        {
            return s.SerializedImportConfiguration.DeserializeFromJson(new ApiImportConfiguration());
        }

        /// <summary>
        /// Performs the same deserialization as the helper above, typed for the
        /// ApiImportConfigurationEditInput destination so it can serve that map's MapFrom.
        /// </summary>
        internal static ApiImportConfiguration MapApiImportConfigurationEditInput(ImportConfigurationApi s, ApiImportConfigurationEditInput d)
        {
            return s.SerializedImportConfiguration.DeserializeFromJson(new ApiImportConfiguration());
        }
    }
}
