/*
 * Administers tenants: listing, filtering and exporting them, creating ordinary and template
 * tenants, editing, deleting, managing feature values and unlocking a tenant's admin. Creating a
 * tenant from a template is the longest path. With the tenant filter off, it reads the template
 * tenant's roles, organization units, levels, positions, document types and definitions, tests,
 * distributions, PYC groups and identification types. It then writes copies into the new tenant
 * inside a separate unit of work. Old-to-new id pairs are kept in small mapping lists so later
 * copies can point at new roles, levels, units and definitions, which fixes the order: roles and
 * levels before units, units before distributions. Tenant initializers run last, and the company
 * record is written only when no template is used.
 */
using Abp;
using Abp.Application.Features;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.MultiTenancy.Dto;
using Abp.Zero.Configuration;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Authorization.Roles;
using Peltafen.Compliance.Documents;
using Peltafen.Compliance.Pyc.Core;
using Peltafen.Compliance.Storage;
using System;
using System.Collections.Generic;
using Abp.Organizations;
using Peltafen.Compliance.OrganizationUnitEx;
using Peltafen.Compliance.People;
using Peltafen.Compliance.Commons;
using System.Transactions;
using Peltafen.Compliance.Authorization.Users;
using Abp.Events.Bus;
using Abp.MultiTenancy;
using Abp.Runtime.Security;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.Editions.Dto;
using Peltafen.Compliance.MultiTenancy.Export;
using Peltafen.Compliance.Url;
using Abp.Authorization.Roles;
using Abp.Dependency;

namespace Peltafen.Compliance.MultiTenancy
{
    /// <summary>
    /// Every method needs Pages_Tenants; methods with their own AbpAuthorize also need that
    /// narrower permission on top.
    /// </summary>
    [AbpAuthorize(AppPermissions.Pages_Tenants)]
    public class TenantAppService : ComplianceAppServiceBase, ITenantAppService
    {
        #region MappingClasses

        /// <summary>
        /// Pairs a template document type id with the id of its copy in the new tenant. The list of
        /// these is searched with FirstOrDefault, so a template id with no entry means no copy was
        /// made and its dependents are skipped.
        /// </summary>
        private class MappingDocTypeId
        {
            public long oldDocTypeId { get; set; }
            public long newDocTypeId { get; set; }
        }

        /// <summary>
        /// Holds everything read for one template document definition so it can be rebuilt after
        /// the switch to the new tenant: the copied file bytes (not yet saved), its tests with
        /// answers, and its distribution rows. NewDocumentDefinition is set only after the copy is
        /// inserted, and the test and distribution helpers read its Id.
        /// </summary>
        private class MappingDocDefinition
        {
            public long OldDocumentDefinitionId { get; set; }
            public DocumentDefinition NewDocumentDefinition { get; set; }
            public BinaryObject NewBinaryObject { get; set; }
            public List<DocumentTestQuestionDefinition> Tests { get; set; }
            public List<DocumentDistributionLevel> DistributionLevels { get; set; }
            public List<DocumentDistributionOu> DistributionOus { get; set; }
        }

        /// <summary>
        /// Template level id to new-tenant level id; the new id is either a freshly inserted level
        /// or an existing level with the same name.
        /// </summary>
        private class MappingLevelId
        {
            public long oldLevelId { get; set; }
            public long newLevelId { get; set; }
        }

        /// <summary>
        /// Template organization unit id to its copy; CreateOuRecursive adds these, and they are
        /// used when copying OU distributions.
        /// </summary>
        private class MappingOuId
        {
            public long oldOuId { get; set; }
            public long newOuId { get; set; }
        }
        /// <summary>
        /// Template role id to the new tenant's role id, which reuses an existing role when one
        /// with the same name is already there.
        /// </summary>
        private class MappingRolId
        {
            public int oldRolId { get; set; }
            public int newRolId { get; set; }
        }

        #endregion

        private readonly ITenantListExcelExporter _tenantListExcelExporter;
        /// <summary>
        /// Opens explicit units of work, because the create methods turn off the automatic one.
        /// </summary>
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IRepository<PycGroup, long> _pycGroupRepository;
        private readonly IRepository<PycChapter, long> _pycChapterRepository;
        private readonly IRepository<DocumentType, long> _documentTypeRepository;
        private readonly IRepository<UserDocumentType, long> _userDocumentTypeRepository;
        private readonly IDocumentManager _documentManager;
        private readonly IRepository<DocumentDefinition, long> _documentDefinitionRepository;
        private readonly IBinaryObjectManager _binaryObjectManager;
        private readonly IRepository<DocumentTestQuestionDefinition, long> _testRepository;
        private readonly IRepository<DocumentDistributionLevel, long> _distributionLevelRepository;
        private readonly IRepository<DocumentDistributionOu, long> _distributionOuRepository;
        private readonly RoleManager _roleManager;
        private readonly IRepository<OrganizationUnit, long> _organizationUnitRepository;
        private readonly IRepository<OrganizationUnitRole, long> _organizationUnitRoleRepository;
        private readonly IRepository<OrganizationUnitDetails, long> _organizationUnitDetailsRepository;
        private readonly IRepository<UserPosition, long> _userPositionRepository;
        private readonly IRepository<Level, long> _levelRepository;
        private readonly IRepository<IdentificationType, long> _identifitacionTypesRepository;

        /// <summary>
        /// Defaults to the null-object instance set in the constructor; it builds the activation
        /// link format passed into tenant creation.
        /// </summary>
        public IAppUrlService AppUrlService { get; set; }
        private readonly IRepository<Empresa> _empresaRepository;
        /// <summary>
        /// Defaults to NullEventBus, so edition-change events from UpdateTenant go nowhere unless a
        /// real bus is assigned to this property.
        /// </summary>
        public IEventBus EventBus { get; set; }

        public TenantAppService(
            ITenantListExcelExporter tenantListExcelExporter,
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<PycGroup, long> pycGroupRepository,
            IRepository<PycChapter, long> pycChapterRepository,
            IRepository<DocumentType, long> documentTypeRepository,
            IRepository<UserDocumentType, long> userDocumentTypeRepository,
            IDocumentManager documentManager,
            IRepository<DocumentDefinition, long> documentDefinitionRepository,
            IBinaryObjectManager binaryObjectManager,
            IRepository<DocumentTestQuestionDefinition, long> testRepository,
            IRepository<DocumentDistributionLevel, long> distributionLevelRepository,
            IRepository<DocumentDistributionOu, long> distributionOuRepository,
            RoleManager roleManager,
            IRepository<OrganizationUnit, long> organizationUnitRepository,
            IRepository<OrganizationUnitRole, long> organizationUnitRoleRepository,
            IRepository<OrganizationUnitDetails, long> organizationUnitDetailsRepository,
            IRepository<UserPosition, long> userPositionRepository,
            IRepository<Level, long> levelRepository,
            IRepository<IdentificationType, long> identifitacionTypesRepository,
            IRepository<Empresa> empresaRepository)
        {
            _tenantListExcelExporter = tenantListExcelExporter;
            _unitOfWorkManager = unitOfWorkManager;
            _pycGroupRepository = pycGroupRepository;
            _pycChapterRepository = pycChapterRepository;
            _documentTypeRepository = documentTypeRepository;
            _userDocumentTypeRepository = userDocumentTypeRepository;
            _documentManager = documentManager;
            _documentDefinitionRepository = documentDefinitionRepository;
            _binaryObjectManager = binaryObjectManager;
            _testRepository = testRepository;
            _distributionLevelRepository = distributionLevelRepository;
            _distributionOuRepository = distributionOuRepository;
            _roleManager = roleManager;
            _organizationUnitRepository = organizationUnitRepository;
            _organizationUnitRoleRepository = organizationUnitRoleRepository;
            _organizationUnitDetailsRepository = organizationUnitDetailsRepository;
            _userPositionRepository = userPositionRepository;
            _levelRepository = levelRepository;
            _identifitacionTypesRepository = identifitacionTypesRepository;
            _empresaRepository = empresaRepository;

            AppUrlService = NullAppUrlService.Instance;

            EventBus = NullEventBus.Instance;
        }

        /// <summary>
        /// Builds one filtered query, counts it, then sorts and pages that same query, so
        /// TotalCount covers all matches and not only the returned page.
        /// </summary>
        public async Task<PagedResultDto<TenantListDto>> GetTenants(GetTenantsInput input)
        {
            // Each WhereIf applies only when its input is set, and Filter matches a substring of
            // either Name or TenancyName. Subscription bounds are converted to UTC before being
            // compared with SubscriptionEndDateUtc, while creation bounds are compared as given.
            // The last Where always applies: OnlyTemplate false returns only ordinary tenants, and
            // true returns only templates.
            var query = TenantManager.Tenants
                .Include(t => t.Edition)
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), t => t.Name.Contains(input.Filter) || t.TenancyName.Contains(input.Filter))
                .WhereIf(input.CreationDateStart.HasValue, t => t.CreationTime >= input.CreationDateStart.Value)
                .WhereIf(input.CreationDateEnd.HasValue, t => t.CreationTime <= input.CreationDateEnd.Value)
                .WhereIf(input.SubscriptionEndDateStart.HasValue, t => t.SubscriptionEndDateUtc >= input.SubscriptionEndDateStart.Value.ToUniversalTime())
                .WhereIf(input.SubscriptionEndDateEnd.HasValue, t => t.SubscriptionEndDateUtc <= input.SubscriptionEndDateEnd.Value.ToUniversalTime())
                .WhereIf(input.EditionIdSpecified, t => t.EditionId == input.EditionId)
                .Where(t => t.IsTemplate == input.OnlyTemplate);

            // Counting before OrderBy and PageBy gives the total across all pages: for 53 matches
            // and a page size of 10, TotalCount is 53 while the list holds at most 10.
            var tenantCount = await query.CountAsync();

            var tenants = await query
                .OrderBy(input.Sorting)
                .PageBy(input)
                .ToListAsync();

            return new PagedResultDto<TenantListDto>(
                tenantCount,
                ObjectMapper.Map<List<TenantListDto>>(tenants)
            );
        }

        /// <summary>
        /// Returns every template tenant, unpaged and ordered by TenancyName, as the choices for a
        /// template when creating a tenant.
        /// </summary>
        public async Task<ListResultDto<TenantListDto>> GetTenantsTemplates()
        {
            var tenants = await TenantManager.Tenants
                .Include(t => t.Edition)
                .Where(t => t.IsTemplate == true)
                .OrderBy(x => x.TenancyName)
                .ToListAsync();

            return new ListResultDto<TenantListDto>(ObjectMapper.Map<List<TenantListDto>>(tenants));
        }

        /// <summary>
        /// Uses the same filters and sorting as GetTenants but no paging, so the exported file
        /// holds every matching tenant.
        /// </summary>
        public async Task<FileDto> GetTenantsToExcel(GetTenantsInput input)
        {
            var tenants = await TenantManager.Tenants
                .Include(t => t.Edition)
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), t => t.Name.Contains(input.Filter) || t.TenancyName.Contains(input.Filter))
                .WhereIf(input.CreationDateStart.HasValue, t => t.CreationTime >= input.CreationDateStart.Value)
                .WhereIf(input.CreationDateEnd.HasValue, t => t.CreationTime <= input.CreationDateEnd.Value)
                .WhereIf(input.SubscriptionEndDateStart.HasValue, t => t.SubscriptionEndDateUtc >= input.SubscriptionEndDateStart.Value.ToUniversalTime())
                .WhereIf(input.SubscriptionEndDateEnd.HasValue, t => t.SubscriptionEndDateUtc <= input.SubscriptionEndDateEnd.Value.ToUniversalTime())
                .WhereIf(input.EditionIdSpecified, t => t.EditionId == input.EditionId).Where(t => t.IsTemplate == input.OnlyTemplate)
                .OrderBy(input.Sorting)
                .ToListAsync();

            var tenantListDtos = ObjectMapper.Map<List<TenantListDto>>(tenants);

            return _tenantListExcelExporter.ExportToFile(tenantListDtos);
        }

        /// <summary>
        /// The automatic unit of work is off, so each phase below opens its own: reading the
        /// template, copying into the new tenant, and the company insert commit or fail apart from
        /// the tenant creation.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Tenants_Create)]
        [UnitOfWork(IsDisabled = true)]
        public virtual async Task CreateTenant(CreateTenantInput input)
        {
            // Creates the tenant and its admin user first; the returned id is the target of every
            // copy below. Only SubscriptionEndDateUtc is converted to UTC here, and isTemplate is
            // always false on this path.
            var newTenantId = await TenantManager.CreateWithAdminUserAsync(input.TenancyName,
                input.Name,
                input.AdminPassword,
                input.AdminEmailAddress,
                input.ConnectionString,
                input.IsActive,
                input.EditionId,
                input.ShouldChangePasswordOnNextLogin,
                input.SendActivationEmail,
                input.SubscriptionEndDateUtc?.ToUniversalTime(),
                input.IsInTrialPeriod,
                AppUrlService.CreateEmailActivationUrlFormat(input.TenancyName),
                firstName: input.AdminName,
                lastName: input.AdminSurname,
                razonSocial: input.RazonSocial,
                domicilio: input.Domicilio,
                pais: input.Pais,
                provincia: input.Provincia,
                ciudad: input.Ciudad,
                comuna: input.Comuna,
                codigoPostal: input.CodigoPostal,
                telefono: input.Telefono,
                mail: input.Mail,
                web: input.Web,
                sector: input.Sector,
                moneda: input.Moneda,
                domicilioFiscal: input.DomicilioFiscal,
                documentoFiscal: input.DocumentoFiscal,
                condicionIva: input.CondicionIva,
                granContribuyente: input.GranContribuyente,
                contactoNombre: input.ContactoNombre,
                contactoApellido: input.ContactoApellido,
                contactoMail: input.ContactoMail,
                contactoCargo: input.ContactoCargo,
                esPep: input.EsPep,
                isTemplate: false);

            // A null or zero TenantTemplateId means no template, and execution goes straight to
            // the company insert at the end.
            if (input.TenantTemplateId != null && input.TenantTemplateId != 0)
            {
                // Filled while reading and used while writing, this links each template definition
                // id to its prepared copy data.
                List<MappingDocDefinition> mappingDocDefinition = new List<MappingDocDefinition>();
                List<IdentificationType> identificationTypes = new List<IdentificationType>();

                List<Role> roles;
                List<OrganizationUnit> ous;
                List<OrganizationUnitRole> ousRoles;
                List<OrganizationUnitDetails> ousDetails;
                List<Level> levels;
                List<UserPosition> userPositions;
                List<DocumentDefinition> docDefinitions;
                List<DocumentType> docTypes;
                List<PycGroup> pycGroups;

                // Reads run in their own unit of work with the MayHaveTenant filter off, so each
                // query sees only template data because it filters explicitly on TenantId ==
                // TenantTemplateId. The entities loaded here serve as plain source data after the
                // scope closes.
                using (var uow = _unitOfWorkManager.Begin())
                using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    #region BuildVariables

                    // Permissions are included because each role's granted permission names are
                    // replayed on the new role later.
                    roles = await _roleManager.Roles
                        .Include(i => i.Permissions)
                        .Where(x => x.TenantId == input.TenantTemplateId)
                        .ToListAsync();

                    ous = await _organizationUnitRepository.GetAllListAsync(x => x.TenantId == input.TenantTemplateId);
                    ousRoles = await _organizationUnitRoleRepository.GetAllListAsync(x => x.TenantId == input.TenantTemplateId);
                    ousDetails = await _organizationUnitDetailsRepository.GetAllListAsync(x => x.TenantId == input.TenantTemplateId);
                    levels = await _levelRepository.GetAllListAsync(x => x.TenantId == input.TenantTemplateId);
                    userPositions = await _userPositionRepository.GetAllListAsync(x => x.TenantId == input.TenantTemplateId);

                    // Each definition is loaded with its DocumentType. Definitions are copied
                    // later only if their TypeId is among the copied TFT document types.
                    docDefinitions = await _documentDefinitionRepository.GetAll().Include(i => i.DocumentType).Where(x => x.TenantId == input.TenantTemplateId).ToListAsync();

                    // For each template definition, its file, tests and distributions are gathered
                    // now, while the template data is readable; nothing is written yet.
                    foreach (var docDefinition in docDefinitions)
                    {
                        var documentMapping = new MappingDocDefinition { OldDocumentDefinitionId = docDefinition.Id };
                        BinaryObject bin = null;

                        if (docDefinition.DocumentId.HasValue)
                        {
                            // A definition with no DocumentId, or whose binary is not found, gets
                            // no NewBinaryObject, so its copy will have no file.
                            bin = await _binaryObjectManager.GetOrNullAsync(docDefinition.DocumentId.Value);
                        }

                        if (bin != null)
                        {
                            // The bytes go into a new BinaryObject owned by the new tenant, with
                            // the definition's Description as the third constructor argument. It
                            // is saved only when a definition copy that uses it is inserted.
                            documentMapping.NewBinaryObject = new BinaryObject(newTenantId, bin.Bytes, docDefinition.Description);
                        }

                        // Questions are loaded with their Answers so
                        // CreateTestOfDocumentDefinition can rebuild both without another query.
                        documentMapping.Tests = await _testRepository.GetAll().Include(i => i.Answers).Where(x => x.DocumentId == docDefinition.Id).ToListAsync();
                        documentMapping.DistributionOus = await _distributionOuRepository.GetAllListAsync(x => x.DocumentId == docDefinition.Id);
                        documentMapping.DistributionLevels = await _distributionLevelRepository.GetAllListAsync(x => x.DocumentId == docDefinition.Id);

                        mappingDocDefinition.Add(documentMapping);
                    }

                    // Only document types whose Module is "App.TFTModule" are copied as types;
                    // each PYC chapter gets a new type in the PYC section instead.
                    docTypes = await _documentTypeRepository.GetAllListAsync(x => x.TenantId == input.TenantTemplateId && x.Module == "App.TFTModule");

                    // Each group is loaded with its chapters, each chapter's current document
                    // definition, and its document type with users, so the copy loop needs no more
                    // queries against the template.
                    pycGroups = await _pycGroupRepository.GetAll().Include(chap => chap.Chapters)
                        .ThenInclude(i => i.ActualDocumentDefinition)
                        .Include(chap => chap.Chapters)
                        .ThenInclude(ii => ii.DocumentType)
                        .ThenInclude(iii => iii.Users)
                        .Where(o => o.TenantId == input.TenantTemplateId)
                        .ToListAsync();

                    identificationTypes = await _identifitacionTypesRepository
                        .GetAllListAsync(x => x.TenantId == input.TenantTemplateId);

                    #endregion

                }

                #region CreateTenant

                // Writes run in a new transaction scoped to the new tenant, so repository queries
                // inside it see the new tenant. Everything up to CompleteAsync commits or rolls
                // back together.
                using (var uow = _unitOfWorkManager.Begin(TransactionScopeOption.RequiresNew))
                using (_unitOfWorkManager.Current.SetTenantId(newTenantId))
                {
                    var mappingRolIds = new List<MappingRolId>();

                    // Roles are matched by Name in the new tenant. Suppose template role Id 7 is
                    // named "Admin": if the new tenant already has "Admin" with Id 12, the pair 7
                    // -> 12 is recorded and nothing is created. Otherwise a role is inserted and
                    // its new id is recorded.
                    foreach (var role in roles)
                    {
                        var oldRole = _roleManager.Roles.FirstOrDefault(r => r.Name == role.Name);

                        if (oldRole == null)
                        {
                            var newRole = new Role(newTenantId, role.Name, role.DisplayName)
                            {
                                IsStatic = role.IsStatic,
                                IsDefault = role.IsDefault
                            };
                            // Saving right after CreateAsync gives newRole its database id, which
                            // SetGrantedPermissionsAsync and the mapping both need.
                            await _roleManager.CreateAsync(newRole);
                            await _unitOfWorkManager.Current.SaveChangesAsync();

                            var rolGrantedPermission = new List<Abp.Authorization.Permission>();

                            // Permission names unknown to the running PermissionManager are
                            // dropped, so only permissions defined in this application are
                            // granted. An existing role with the same name keeps its own
                            // permissions.
                            foreach (var rolPermission in role.Permissions)
                            {
                                var permission = PermissionManager.GetPermissionOrNull(rolPermission.Name);

                                if (permission != null)
                                {
                                    rolGrantedPermission.Add(permission);
                                }
                            }

                            await _roleManager.SetGrantedPermissionsAsync(newRole, rolGrantedPermission);
                            await _unitOfWorkManager.Current.SaveChangesAsync();

                            mappingRolIds.Add(new MappingRolId()
                            {
                                oldRolId = role.Id,
                                newRolId = newRole.Id
                            });
                        }
                        else
                        {
                            mappingRolIds.Add(new MappingRolId()
                            {
                                oldRolId = role.Id,
                                newRolId = oldRole.Id
                            });
                        }
                    }

                    #region UserPosition

                    // A template position is skipped when one with the same name is already
                    // visible in the current scope. The check inside also requires that the name
                    // not exist in the new tenant before inserting. No id mapping is kept for
                    // positions.
                    foreach (var userPos in userPositions.Where(x => !_userPositionRepository.GetAll().Any(up => up.Name == x.Name)))
                    {
                        var existUserPosition = await _userPositionRepository.FirstOrDefaultAsync(x => x.TenantId == newTenantId && x.Name == userPos.Name);

                        if (existUserPosition == null)
                        {
                            await _userPositionRepository.InsertAndGetIdAsync(new UserPosition(newTenantId, userPos.Name));
                        }
                    }

                    #endregion

                    var mappingLevelIds = new List<MappingLevelId>();

                    #region Level

                    // Levels are matched by name in the new tenant, so a duplicate name reuses the
                    // existing level. Every template level ends up with exactly one mapping entry,
                    // which OU details and level distributions rely on.
                    foreach (var level in levels)
                    {
                        var existLevel = await _levelRepository.FirstOrDefaultAsync(x => x.TenantId == newTenantId && x.Name == level.Name);

                        if (existLevel == null)
                        {
                            var id = await _levelRepository.InsertAndGetIdAsync(new Level(newTenantId, level.Name, level.Erasable) { Description = level.Description });

                            mappingLevelIds.Add(new MappingLevelId()
                            {
                                oldLevelId = level.Id,
                                newLevelId = id
                            });
                        }
                        else
                        {
                            mappingLevelIds.Add(new MappingLevelId()
                            {
                                oldLevelId = level.Id,
                                newLevelId = existLevel.Id
                            });
                        }
                    }


                    #endregion

                    var mappingOuIds = new List<MappingOuId>();

                    #region OU

                    // Copying starts from root units (ParentId null) and goes down through
                    // Children, so parents are inserted before children and each child gets its
                    // parent's new id. Roles and levels must be mapped first, because each unit's
                    // details and role links are translated here.
                    foreach (var def in ous.Where(x => x.ParentId == null))
                    {
                        await CreateOuRecursive(newTenantId, def, ousDetails, ousRoles, levels, mappingLevelIds, mappingRolIds, mappingOuIds);
                    }

                    #endregion

                    DocumentType newDocumentType;
                    DocumentDefinition newDocumentDefinition;
                    MappingDocDefinition documentMapping;

                    #region PYC

                    // Each PYC group gets a new group. Each chapter gets a new document type with
                    // a random 32-character hex name from Guid "N" format and module
                    // "App.PycModule", rather than reusing the template chapter's type.
                    foreach (var group in pycGroups)
                    {
                        var newPycGroupId = await _pycGroupRepository.InsertAndGetIdAsync(new PycGroup(newTenantId, group.Name, group.Description));

                        foreach (var chapter in group.Chapters)
                        {
                            newDocumentType = new DocumentType(newTenantId,
                                Guid.NewGuid().ToString("N"),
                                true,
                                "App.PycModule");

                            var doc = await _documentTypeRepository.InsertAndGetIdAsync(newDocumentType);

                            // The chapter's current definition is copied onto the new type; its
                            // tests are copied, but its distributions are not.
                            newDocumentDefinition = new DocumentDefinition(newTenantId,
                                chapter.ActualDocumentDefinition.Name,
                                chapter.ActualDocumentDefinition.EffectiveDate,
                                doc,
                                chapter.ActualDocumentDefinition.Description);

                            documentMapping = mappingDocDefinition.FirstOrDefault(x => x.OldDocumentDefinitionId == chapter.ActualDocumentDefinition.Id);

                            // A chapter whose definition was not gathered in the read phase is
                            // skipped: its new document type stays inserted, but no definition or
                            // chapter row is created.
                            if (documentMapping != null)
                            {
                                if (documentMapping.NewBinaryObject != null)
                                {
                                    // The binary is saved before the definition so the definition
                                    // can point at its id.
                                    await _binaryObjectManager.SaveAsync(documentMapping.NewBinaryObject);
                                    newDocumentDefinition.DocumentId = documentMapping.NewBinaryObject.Id;
                                }

                                newDocumentDefinition = await _documentDefinitionRepository.InsertAsync(newDocumentDefinition);
                                // Saving here gives the inserted definition its id, which
                                // CreateTestOfDocumentDefinition writes into every copied
                                // question.
                                await _unitOfWorkManager.Current.SaveChangesAsync();

                                documentMapping.NewDocumentDefinition = newDocumentDefinition;

                                await CreateTestOfDocumentDefinition(documentMapping);

                                await _pycChapterRepository.InsertAsync(new PycChapter(newPycGroupId, chapter.ChapterSequence, newDocumentType, newDocumentDefinition));
                            }
                        }
                    }

                    #endregion

                    #region DocumentType & DocumentDefinition

                    // Document types are copied first and their id pairs recorded, because each
                    // definition is reattached to its type by looking up its old TypeId.
                    var mappingDocTypeIds = new List<MappingDocTypeId>();

                    foreach (var newDocumentType1 in docTypes)
                    {
                        var documentType = newDocumentType1;

                        var newId = await _documentTypeRepository
                            .InsertAndGetIdAsync(new DocumentType(newTenantId, documentType.Name, documentType.IsValidationDouble, "App.TFTModule", documentType.Description));

                        mappingDocTypeIds.Add(new MappingDocTypeId()
                        {
                            oldDocTypeId = documentType.Id,
                            newDocTypeId = newId
                        });
                    }

                    // Definitions whose TypeId has no copied type are skipped here, such as those
                    // whose type is outside the TFT module. The rest are inserted, and then their
                    // tests and level and OU distributions are copied using the mapping lists
                    // built above.
                    foreach (var docDefinition in docDefinitions)
                    {
                        var idt = mappingDocTypeIds.FirstOrDefault(x => x.oldDocTypeId == docDefinition.TypeId);

                        if (idt != null)
                        {
                            newDocumentDefinition = new DocumentDefinition(newTenantId,
                            docDefinition.Name,
                            docDefinition.EffectiveDate,
                            idt.newDocTypeId,
                            docDefinition.Description);

                            documentMapping =
                                mappingDocDefinition.FirstOrDefault(x => x.OldDocumentDefinitionId == docDefinition.Id);

                            if (documentMapping != null && documentMapping.NewBinaryObject != null)
                            {
                                await _binaryObjectManager.SaveAsync(documentMapping.NewBinaryObject);
                                newDocumentDefinition.DocumentId = documentMapping.NewBinaryObject.Id;
                            }

                            await _documentDefinitionRepository.InsertAsync(newDocumentDefinition);
                            // Saving gives the definition its id before tests and distributions
                            // refer to it.
                            await _unitOfWorkManager.Current.SaveChangesAsync();

                            documentMapping.NewDocumentDefinition = newDocumentDefinition;

                            await CreateTestOfDocumentDefinition(documentMapping);
                            await CreateDistributionOfDocumentDefinition(documentMapping, mappingLevelIds, mappingOuIds);
                        }
                    }

                    #endregion

                    // An identification type is inserted only if the new tenant has none with the
                    // same name, and only its Name is copied.
                    foreach (var identificationType in identificationTypes)
                    {
                        var existIdentificationType =
                            await _identifitacionTypesRepository.FirstOrDefaultAsync(x =>
                                x.TenantId == newTenantId && x.Name == identificationType.Name);

                        if (existIdentificationType == null)
                        {
                            await _identifitacionTypesRepository.InsertAndGetIdAsync(new IdentificationType(
                                identificationType.Name,
                                newTenantId));
                        }

                    }

                    // Pending inserts are flushed, then the whole copy is committed at once.
                    await _unitOfWorkManager.Current.SaveChangesAsync();
                    await uow.CompleteAsync();
                }

                #endregion


                Logger.Info("Executing tenant initializers");
                // Initializers are resolved from the container after the copy commits and run in
                // ascending Order. Each receives the template id and the new tenant id.
                var initializers = IocManager.Instance.ResolveAll<ITenantInitializer>();

                try
                {
                    foreach (var initializer in initializers.OrderBy(x => x.Order))
                    {
                        Logger.Info($"Executing {initializer.GetType().Name} at order {initializer.Order}.");

                        try
                        {
                            // A failing initializer is logged and the loop goes on to the next
                            // one, so one failure neither stops the others nor undoes the copy.
                            await initializer.InitializeTenantAsync(Convert.ToInt32(input.TenantTemplateId.GetValueOrDefault()), newTenantId);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(initializer.GetType().FullName + ".InitializeTenantAsync failed!", ex);
                        }
                    }

                    // Returning here means the company insert below runs only for tenants created
                    // without a template; the finally block still releases the initializers.
                    return;
                }
                finally
                {
                    // Resolved instances are released back to the container in reverse order of
                    // resolution.
                    for (var i = initializers.Length - 1; i >= 0; i--)
                    {
                        IocManager.Instance.Release(initializers[i]);
                    }
                }
            }

            // On the no-template path, a company record named after RazonSocial is added to the
            // new tenant when one was given, shortened by Ellipse to 128 characters.
            using (var uow = _unitOfWorkManager.Begin(TransactionScopeOption.RequiresNew))
            using (_unitOfWorkManager.Current.SetTenantId(newTenantId))
            {
                if (input.RazonSocial.IsPresent())
                {
                    await _empresaRepository.InsertAsync(new Empresa()
                    {
                        TenantId = newTenantId,
                        Name = input.RazonSocial.Ellipse(128)
                    });
                }

                await _unitOfWorkManager.Current.SaveChangesAsync();
                await uow.CompleteAsync();
            }
        }

        /// <summary>
        /// Template tenants are created active, with no edition, connection string, subscription
        /// end date or trial, and with no activation email. Because isTemplate is true, they show
        /// up in GetTenantsTemplates, and in GetTenants only when OnlyTemplate is set.
        /// </summary>
        [AbpAuthorize(AppPermissions.Pages_Tenants_Create)]
        [UnitOfWork(IsDisabled = true)]
        public virtual async Task CreateTenantTemplate(CreateTenantTemplateInput input)
        {
            await TenantManager.CreateWithAdminUserAsync(input.TenancyName,
                input.Name,
                input.AdminPassword,
                input.AdminEmailAddress,
                null,
                true,
                null,
                input.ShouldChangePasswordOnNextLogin,
                false,
                null,
                false,
                AppUrlService.CreateEmailActivationUrlFormat(input.TenancyName),
                isTemplate: true);
        }

        [AbpAuthorize(AppPermissions.Pages_Tenants_Create)]
        [UnitOfWork(IsDisabled = true)]
        public virtual async Task UpdateTenantTemplate(string name, int templateId)
        {
            // Loads the tenant by id and replaces only its Name; nothing here checks that the id
            // belongs to a template.
            var template = await TenantManager.GetByIdAsync(templateId);
            template.Name = name;
            await TenantManager.UpdateAsync(template);
        }

        [AbpAuthorize(AppPermissions.Pages_Tenants_Edit)]
        public async Task<TenantEditDto> GetTenantForEdit(EntityDto input)
        {
            var tenantEditDto = ObjectMapper.Map<TenantEditDto>(await TenantManager.GetByIdAsync(input.Id));

            // The stored connection string is encrypted, so it is decrypted before the edit form
            // gets it; UpdateTenant encrypts it again on save.
            tenantEditDto.ConnectionString = SimpleStringCipher.Instance.Decrypt(tenantEditDto.ConnectionString);

            return tenantEditDto;
        }

        [AbpAuthorize(AppPermissions.Pages_Tenants_Edit)]
        public async Task UpdateTenant(TenantEditDto input)
        {
            // The edition and trial combination is validated first, so an invalid request stops
            // before anything is changed or any event is raised.
            await TenantManager.CheckEditionAsync(input.EditionId, input.IsInTrialPeriod);

            input.ConnectionString = SimpleStringCipher.Instance.Encrypt(input.ConnectionString);

            var tenant = await TenantManager.GetByIdAsync(input.Id);

            // The event fires only when the edition really changes, comparing the stored value
            // before mapping. With the default NullEventBus it has no effect.
            if (tenant.EditionId != input.EditionId)
            {
                await EventBus.TriggerAsync(new TenantEditionChangedEventData
                {
                    TenantId = input.Id,
                    OldEditionId = tenant.EditionId,
                    NewEditionId = input.EditionId
                });
            }

            // Mapping copies the edited fields onto the loaded entity, including the connection
            // string encrypted above. The subscription end date is then normalized to UTC.
            ObjectMapper.Map(input, tenant);
            tenant.SubscriptionEndDateUtc = tenant.SubscriptionEndDateUtc?.ToUniversalTime();

            await TenantManager.UpdateAsync(tenant);
        }

        [AbpAuthorize(AppPermissions.Pages_Tenants_Delete)]
        public async Task DeleteTenant(EntityDto input)
        {
            var tenant = await TenantManager.GetByIdAsync(input.Id);
            await TenantManager.DeleteAsync(tenant);
        }

        [AbpAuthorize(AppPermissions.Pages_Tenants_ChangeFeatures)]
        public async Task<GetTenantFeaturesEditOutput> GetTenantFeaturesForEdit(EntityDto input)
        {
            // Only features whose scope includes Tenant are offered. Definitions are sorted by
            // display name, while values are returned as stored name/value pairs.
            var features = FeatureManager.GetAll()
                .Where(f => f.Scope.HasFlag(FeatureScopes.Tenant));

            var featureValues = await TenantManager.GetFeatureValuesAsync(input.Id);

            return new GetTenantFeaturesEditOutput
            {
                Features = ObjectMapper.Map<List<FlatFeatureDto>>(features).OrderBy(f => f.DisplayName).ToList(),
                FeatureValues = featureValues.Select(fv => new NameValueDto(fv)).ToList()
            };
        }

        [AbpAuthorize(AppPermissions.Pages_Tenants_ChangeFeatures)]
        public async Task UpdateTenantFeatures(UpdateTenantFeaturesInput input)
        {
            // Input pairs become NameValue objects and are stored for the tenant in a single call.
            await TenantManager.SetFeatureValuesAsync(input.Id, input.FeatureValues.Select(fv => new NameValue(fv.Name, fv.Value)).ToArray());
        }

        [AbpAuthorize(AppPermissions.Pages_Tenants_ChangeFeatures)]
        public async Task ResetTenantSpecificFeatures(EntityDto input)
        {
            await TenantManager.ResetAllFeaturesAsync(input.Id);
        }

        public async Task UnlockTenantAdmin(EntityDto input)
        {
            // Switching the unit of work to the tenant makes GetAdminAsync find that tenant's
            // admin, and disposing the scope restores the previous tenant. If no admin is found,
            // nothing happens.
            using (CurrentUnitOfWork.SetTenantId(input.Id))
            {
                var tenantAdmin = await UserManager.GetAdminAsync();
                if (tenantAdmin != null)
                {
                    tenantAdmin.Unlock();
                }
            }
        }


        #region Metodos auxiliares

        /// <summary>
        /// Inserts one copy of a template unit under parentId, keeping DisplayName and Code, then
        /// adds its details and role links and records the old-to-new id pair. It then recurses
        /// into the children with the new id as their parent. For example, root A with Id 5 becomes
        /// 40, and its child B with Id 6 is created with parent 40 and mapped 6 to its own new id.
        /// </summary>
        private async Task CreateOuRecursive(
            int tenantId,
            OrganizationUnit ou,
            IList<OrganizationUnitDetails> ousDetails,
            IList<OrganizationUnitRole> ousRoles,
            IList<Level> levels,
            IList<MappingLevelId> mappingLevelIds,
            IList<MappingRolId> mappingRolIds,
            IList<MappingOuId> mappingOuIds,
            long? parentId = null
            )
        {
            var newOu = new OrganizationUnit(tenantId, ou.DisplayName, parentId) { Code = ou.Code };
            var newOuId = await _organizationUnitRepository.InsertAndGetIdAsync(newOu);

            await FindAndCreateOuDetail(tenantId, ou.Id, newOuId, ousDetails, levels, mappingLevelIds);
            await AssociateNewRolesToNewOu(tenantId, ou.Id, newOuId, ousRoles, mappingRolIds);

            mappingOuIds.Add(new MappingOuId()
            {
                oldOuId = ou.Id,
                newOuId = newOuId
            });

            // Children are reached through the navigation property; when it is null, the unit is
            // treated as a leaf.
            if (ou.Children != null)
            {
                foreach (var child in ou.Children)
                {
                    await CreateOuRecursive(tenantId, child, ousDetails, ousRoles, levels, mappingLevelIds, mappingRolIds, mappingOuIds, newOuId);
                }
            }
        }

        /// <summary>
        /// Every new unit gets a details row. If the template unit had details, Description, Mail
        /// and the mapped level are copied; otherwise the row is empty. A template LevelId with no
        /// mapping becomes null.
        /// </summary>
        private async Task FindAndCreateOuDetail(int tenantId, long oldOuId, long newOuId, IList<OrganizationUnitDetails> ousDetails, IList<Level> levels, IList<MappingLevelId> mappingLevelIds)
        {
            var existOuDetail = ousDetails.FirstOrDefault(x => x.OrganizationUnitId == oldOuId);

            if (existOuDetail != null)
            {
                await _organizationUnitDetailsRepository.InsertAsync(new OrganizationUnitDetails(tenantId, newOuId)
                {
                    Description = existOuDetail.Description,
                    Mail = existOuDetail.Mail,
                    LevelId = mappingLevelIds.FirstOrDefault(x => x.oldLevelId == existOuDetail.LevelId)?.newLevelId
                });
            }
            else
            {
                await _organizationUnitDetailsRepository.InsertAsync(new OrganizationUnitDetails(tenantId, newOuId));
            }
        }

        /// <summary>
        /// Links the new unit to the new roles that match the template unit's roles; any role
        /// missing from the role mapping is skipped.
        /// </summary>
        private async Task AssociateNewRolesToNewOu(int tenantId, long oldOuId, long newOuId, IList<OrganizationUnitRole> ousRoles, IList<MappingRolId> mappingRolIds)
        {
            var rols = ousRoles.Where(x => x.OrganizationUnitId == oldOuId);

            if (rols != null)
            {
                foreach (var rol in rols)
                {
                    var map = mappingRolIds.FirstOrDefault(x => x.oldRolId == rol.RoleId);

                    if (map != null)
                    {
                        await _organizationUnitRoleRepository.InsertAsync(new OrganizationUnitRole(tenantId, map.newRolId,
                            newOuId));
                    }
                }
            }
        }

        /// <summary>
        /// Copies each question and its answers as new entities that point at the new definition's
        /// id. Only Question, IsCorrect and Answer are carried over.
        /// </summary>
        private async Task CreateTestOfDocumentDefinition(MappingDocDefinition documentMapping)
        {
            foreach (var test in documentMapping.Tests)
            {
                var respList = new List<DocumentTestAnswerDefinition>();

                foreach (var respTest in test.Answers)
                {
                    respList.Add(new DocumentTestAnswerDefinition()
                    {
                        IsCorrect = respTest.IsCorrect,
                        Answer = respTest.Answer
                    });
                }

                await _testRepository.InsertAsync(new DocumentTestQuestionDefinition
                {
                    Question = test.Question,
                    DocumentId = documentMapping.NewDocumentDefinition.Id,
                    Answers = respList
                });
            }
        }

        /// <summary>
        /// Re-creates level and OU distributions for the new definition, translating each target id
        /// through the mapping lists; a target whose old id has no mapping is dropped. For example,
        /// a distribution to level 3 with mapping 3 -&gt; 18 becomes a distribution to level 18.
        /// </summary>
        private async Task CreateDistributionOfDocumentDefinition(MappingDocDefinition documentMapping, IList<MappingLevelId> mappingLevelIds, IList<MappingOuId> mappingOuIds)
        {
            foreach (var distributionLevel in documentMapping.DistributionLevels)
            {
                var map = mappingLevelIds.FirstOrDefault(x => x.oldLevelId == distributionLevel.LevelId);

                if (map != null)
                {
                    await _distributionLevelRepository.InsertAsync(new DocumentDistributionLevel(documentMapping.NewDocumentDefinition.Id, map.newLevelId));
                }
            }

            foreach (var distributionOu in documentMapping.DistributionOus)
            {
                var map = mappingOuIds.FirstOrDefault(x => x.oldOuId == distributionOu.OuId);

                if (map != null)
                {
                    await _distributionOuRepository.InsertAsync(new DocumentDistributionOu(documentMapping.NewDocumentDefinition.Id, map.newOuId));
                }
            }
        }

        #endregion
    }
}
