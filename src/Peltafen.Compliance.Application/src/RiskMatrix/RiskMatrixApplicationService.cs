/*
 * Serves tenant-side HTTP endpoints that manage risk matrix configurations and scheduled risk
 * assessment batch configurations, and that read back stored risk assessments for customers and
 * suppliers. Matrix and batch configs share one pattern: names are unique per tenant (checked with
 * the soft-delete filter off), deletion is soft, and recovery clears the deletion fields. Saving
 * or deleting a batch config then schedules or unschedules its job through
 * RiskAssessmentJobLauncher. Data sets and concept functions come from every ISegmentedInfoService
 * and IRiskMatrixConceptFunction resolved from the IoC container, and each resolution is released
 * again in a finally block. Assessment reads walk the PrevAssessmentId chain backwards and fill
 * concept names, weights and column labels from the matrix's serialized concepts, using two lazily
 * filled per-instance caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.People;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.People.Suppliers;
using Peltafen.Compliance.RiskMatrix.Functions;
using Peltafen.Compliance.RiskMatrix.Operational;
using Peltafen.Compliance.RiskMatrix.Parametrization;

namespace Peltafen.Compliance.RiskMatrix
{
    /// <summary>
    /// Limits the service to tenant callers and requires a logged-in user; individual methods add
    /// permission names on top of this.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize]
    public class RiskMatrixApplicationService : ComplianceAppServiceBase, IRiskMatrixApplicationService
    {
        /// <summary>
        /// Used where a concept function needs the EF Core context itself to compute parameters or
        /// parameter options.
        /// </summary>
        private readonly IDbContextProvider<ComplianceDbContext> _dbContextProvider;
        /// <summary>
        /// Injected launcher used for on-demand runs; scheduling and unscheduling go through static
        /// members of the same type instead.
        /// </summary>
        private readonly RiskAssessmentJobLauncher _jobLauncher;
        private readonly IRepository<Person, long> _personRepository;
        private readonly IRepository<Customer, long> _customerRepository;
        private readonly IRepository<Supplier, long> _supplierRepository;
        private readonly IRepository<MatrixConfiguration, long> _matrixConfigurationRepository;
        private readonly IRepository<RiskAssessmentBatchConfig, long> _riskAssessmentBatchConfigRepository;
        private readonly IRepository<RiskAssessment, long> _riskAssessmentRepository;
        private readonly IRepository<RiskAssessmentConcept, long> _riskAssessmentConceptRepository;

        /// <summary>
        /// Maps service name to its data sets; filled once by CacheDataSetsAsync and reused for the
        /// rest of this instance's life, null until first needed.
        /// </summary>
        private Dictionary<string, DataSet[]> _dataSets;
        /// <summary>
        /// Maps function name to display name; filled once by CacheRiskMatrixConceptFunctionNames,
        /// null until first needed.
        /// </summary>
        private Dictionary<string, string> _functionNames;

        public RiskMatrixApplicationService(
            IDbContextProvider<ComplianceDbContext> dbContextProvider,
            RiskAssessmentJobLauncher jobLauncher,
            IRepository<Person, long> personRepository,
            IRepository<Customer, long> customerRepository,
            IRepository<Supplier, long> supplierRepository,
            IRepository<MatrixConfiguration, long> matrixConfigurationRepository,
            IRepository<RiskAssessmentBatchConfig, long> riskAssessmentBatchConfigRepository,
            IRepository<RiskAssessment, long> riskAssessmentRepository,
            IRepository<RiskAssessmentConcept, long> riskAssessmentConceptRepository)
        {
            // Makes every L(...) key in this class resolve against the RiskMatrix localization
            // source.
            LocalizationSourceName = "RiskMatrix";

            _dbContextProvider = dbContextProvider;
            _jobLauncher = jobLauncher;
            _personRepository = personRepository;
            _customerRepository = customerRepository;
            _supplierRepository = supplierRepository;
            _matrixConfigurationRepository = matrixConfigurationRepository;
            _riskAssessmentBatchConfigRepository = riskAssessmentBatchConfigRepository;
            _riskAssessmentRepository = riskAssessmentRepository;
            _riskAssessmentConceptRepository = riskAssessmentConceptRepository;
        }


        #region Matrix config CRUD

        /// <summary>
        /// Create or update matrix.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("RiskMatrixModule.Manage")]
        public async Task CreateOrUpdateMatrix(MatrixConfigurationEditInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // The soft-delete filter stays off for the whole save, so the duplicate-name check
            // also sees deleted matrices and an update can reach a matrix that is currently
            // deleted.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // Runs before any entity is touched, so a duplicated name aborts the call with
                // nothing changed.
                await ValidateUniqueKey(tenantId, input);

                //add all concepts to a single collection to sort by index
                ConceptCollection concepts = new();
                for (var i = 0; i < input.DirectConcepts.Count; i++)
                    concepts.Add(input.DirectConcepts[i]);
                for (var i = 0; i < input.FunctionConcepts.Count; i++)
                    concepts.Add(input.FunctionConcepts[i]);
                for (var i = 0; i < input.ListConcepts.Count; i++)
                    concepts.Add(input.ListConcepts[i]);
                for (var i = 0; i < input.RangeConcepts.Count; i++)
                    concepts.Add(input.RangeConcepts[i]);

                // OrderBy is stable, so concepts with equal Index keep the order they were added
                // in: direct, function, list, then range. For example, a list concept and a direct
                // concept both at Index 2 serialize with the direct one first.
                var sortedConcepts = new ConceptCollection();
                foreach (var item in concepts.OrderBy(x => x.Index))
                    sortedConcepts.Add(item);

                // An Id means edit; without one a new matrix is inserted.
                if (input.Id.HasValue)
                {
                    // The tenant id is part of the lookup, so an id belonging to another tenant
                    // reports NotFound instead of being edited.
                    var matrix = await _matrixConfigurationRepository.FirstOrDefaultAsync(
                        x => x.Id == input.Id && x.TenantId == tenantId);

                    if (matrix is null)
                        throw new UserFriendlyException(L("MatrixConfiguration.Val.NotFound"));

                    // TargetEntity is copied only on insert, so an existing matrix keeps the
                    // target it was created with.
                    matrix.Name = input.Name;
                    matrix.SetEntityIGR = input.SetEntityIGR;

                    matrix.RiskLevel1 = input.RiskLevel1;
                    matrix.RiskLevel2 = input.RiskLevel2;
                    matrix.RiskLevel3 = input.RiskLevel3;
                    matrix.RiskLevel4 = input.RiskLevel4;

                    matrix.Documentation = input.Documentation;

                    //serialize the concept collection
                    matrix.SerializedConcepts = sortedConcepts.Serialize();

                    await _matrixConfigurationRepository.UpdateAsync(matrix);
                }
                else
                {
                    await _matrixConfigurationRepository.InsertAsync(new MatrixConfiguration()
                    {
                        TenantId = tenantId,

                        Name = input.Name,
                        TargetEntity = input.TargetEntity,
                        SetEntityIGR = input.SetEntityIGR,

                        RiskLevel1 = input.RiskLevel1,
                        RiskLevel2 = input.RiskLevel2,
                        RiskLevel3 = input.RiskLevel3,
                        RiskLevel4 = input.RiskLevel4,

                        Documentation = input.Documentation,

                        SerializedConcepts = sortedConcepts.Serialize()
                    });
                }

                // Flushes the insert or update while still inside the disabled-filter scope.
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

        /// <summary>
        /// A name must be unique within the tenant. On edit, the matrix's own row is excluded so
        /// saving it unchanged passes. Because the caller disables the soft-delete filter, a
        /// deleted matrix still holds its name.
        /// </summary>
        private async Task ValidateUniqueKey(int tenantId, MatrixConfigurationEditInput input)
        {
            if (input.Id.HasValue)
            {
                if (await _matrixConfigurationRepository.GetAll().AnyAsync(x => x.Id != input.Id && x.Name == input.Name && x.TenantId == tenantId))
                    throw new UserFriendlyException(L("MatrixConfiguration.Val.Duplicated"));
            }
            else
            {
                if (await _matrixConfigurationRepository.GetAll().AnyAsync(x => x.Name == input.Name && x.TenantId == tenantId))
                    throw new UserFriendlyException(L("MatrixConfiguration.Val.Duplicated"));
            }
        }

        /// <summary>
        /// Delete matrix.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("RiskMatrixModule.Manage")]
        public async Task DeleteMatrix(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // The soft-delete filter is active here, so a matrix that is already deleted is
            // reported as NotFound.
            var entity = await _matrixConfigurationRepository.FirstOrDefaultAsync(
                x => x.Id == input.Id && x.TenantId == tenantId);

            if (entity is null)
                throw new UserFriendlyException(L("MatrixConfiguration.Val.NotFound"));

            // MatrixConfiguration carries IsDeleted, DeletionTime and DeleterUserId, so ABP marks
            // the row as deleted instead of removing it, which is what lets RecoverMatrix bring it
            // back.
            await _matrixConfigurationRepository.DeleteAsync(entity);

            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// Get data set column value options.
        /// </summary>
        [HttpGet]
        public async Task<NameValue[]> GetDataSetColumnValueOptions(string? serviceName, string? dataSetName, string? dataSetColumnName)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            // Every registered info service is resolved so the one whose ServiceName matches can
            // be picked; the finally releases all of them, including when NotFound is thrown.
            var services = IocManager.Instance.ResolveAll<ISegmentedInfoService>();
            try
            {
                var service = services.FirstOrDefault(x => x.ServiceName == serviceName);
                if (service is null)
                    throw new UserFriendlyException(L("SegmentedDataServiceNotFound"));

                return await service.GetDataSetColumnValueOptions(tenantId, dataSetName, dataSetColumnName);
            }
            finally
            {
                ReleaseServiceInstances(services);
            }
        }

        /// <summary>
        /// Get data sets filtered by the target entity type.
        /// </summary>
        [HttpPost]
        public async Task<DataSet[]> GetDataSets(RiskMatrixDataSetRequestInput input)
        {
            return await GetDataSetsImplAsync(GetCurrentTenantIdOrCrash(), input.TargetEntity);
        }

        /// <summary>
        /// Static, and shared by GetDataSets and GetMatrixForEdit. A Customer target keeps data
        /// sets that have a column whose InformationKind is "CustomerId"; any other target value
        /// uses "SupplierId". Results from all services are merged and sorted by DisplayName.
        /// </summary>
        private static async Task<DataSet[]> GetDataSetsImplAsync(int tenantId, MatrixTargetEntity targetEntity)
        {
            string infoKind = targetEntity == MatrixTargetEntity.Customer ? "CustomerId" : "SupplierId";

            var dataSets = new List<DataSet>(32);

            var services = IocManager.Instance.ResolveAll<ISegmentedInfoService>();
            try
            {
                foreach (var service in services)
                {
                    // Services are queried one after another, so one failing service aborts the
                    // whole call once the finally has released the instances.
                    var dataSetsFromService = await service.GetDataSetsAsync(tenantId);

                    dataSets.AddRange(dataSetsFromService.Where(x => x.Columns.Any(y => y.InformationKind == infoKind)));
                }
            }
            finally
            {
                ReleaseServiceInstances(services);
            }

            return dataSets.OrderBy(x => x.DisplayName).ToArray();
        }

        /// <summary>
        /// Get function IGR map options.
        /// </summary>
        [HttpGet]
        [AbpAuthorize("RiskMatrixModule.Manage")]
        public Task<FunctionIgrMapOptionDescriptor[]> GetFunctionIgrMapOptions(string? functionName)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            var functions = IocManager.Instance.ResolveAll<IRiskMatrixConceptFunction>();
            try
            {
                var func = functions.FirstOrDefault(x => x.FunctionName == functionName);
                if (func is null)
                    throw new UserFriendlyException(L("RiskMatrixConceptFunctionNotFound"));

                // The method is not async: the options are computed synchronously and wrapped in a
                // completed task. The finally therefore releases the functions only after
                // GetIgrMapOptions has returned, and a missing function throws straight from the
                // call rather than through the task.
                return Task.FromResult(func.GetIgrMapOptions(tenantId));
            }
            finally
            {
                ReleaseServiceInstances(functions);
            }
        }

        /// <summary>
        /// Get matrix configuration to edit.
        /// </summary>
        [HttpGet]
        [AbpAuthorize("RiskMatrixModule.Manage")]
        public async Task<MatrixConfigurationEditDto> GetMatrixForEdit(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            var functions = new List<MatrixConceptFunctionDto>(8);
            // Every concept function is described, with its parameters computed against the
            // current DbContext, whether or not an existing matrix is being edited, so the editor
            // can offer all of them.
            var funcs = IocManager.Instance.ResolveAll<IRiskMatrixConceptFunction>();
            try
            {
                var dbCtx = await _dbContextProvider.GetDbContextAsync();

                foreach (var func in funcs)
                {
                    functions.Add(new MatrixConceptFunctionDto()
                    {
                        FunctionName = func.FunctionName,
                        DisplayName = func.DisplayName,
                        Description = func.Description,
                        IgrMapMode = func.IgrMapMode,
                        Parameters = func.GetParameters(tenantId, dbCtx)
                    });
                }
            }
            finally
            {
                ReleaseServiceInstances(funcs);
            }

            // An Id of 0 or below means a new matrix; the result then holds only the function
            // list, with Item and DataSets left unset.
            if (input.Id > 0)
            {
                // The soft-delete filter is active here, so a deleted matrix cannot be opened for
                // editing until it is recovered.
                var matrix = await _matrixConfigurationRepository.GetAll()
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

                if (matrix is null)
                    throw new UserFriendlyException(L("MatrixConfiguration.Val.NotFound"));

                var result = new MatrixConfigurationEditDto()
                {
                    Item = ObjectMapper.Map<MatrixConfigurationEditInput>(matrix),
                    DataSets = await GetDataSetsImplAsync(tenantId, matrix.TargetEntity),
                    Functions = functions.OrderBy(x => x.DisplayName).ToArray()
                };

                return result;
            }

            return new MatrixConfigurationEditDto()
            {
                Functions = functions.OrderBy(x => x.DisplayName).ToArray()
            };
        }

        /// <summary>
        /// Get matrix configurations to show in the list for editing.
        /// </summary>
        [HttpPost]
        [AbpAuthorize]
        public async Task<FullPagedResultDto<MatrixConfigurationDto>> GetMatrixForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // With the filter off, ShowDeletedItems selects one side only: true lists only deleted
            // matrices and false lists only active ones.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var query = _matrixConfigurationRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(input.Filter.IsPresent(), x => x.Name.Contains(input.Filter));

                // Counts the tenant's rows on the same deleted or active side but without the name
                // filter, so the client can compare the filtered totalCount with the overall
                // total.
                var totalUnfilteredCount = await _matrixConfigurationRepository.CountAsync(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems);
                var totalCount = await query.CountAsync();

                // Sorting is a string interpreted by System.Linq.Dynamic.Core; PageBy then applies
                // the input's skip count and page size.
                var dbResultList = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();
                var dtoList = ObjectMapper.Map<List<MatrixConfigurationDto>>(dbResultList);

                return new FullPagedResultDto<MatrixConfigurationDto>(totalCount, totalUnfilteredCount, dtoList);
            }
        }

        /// <summary>
        /// Returns the list of matrixes prepared for use. Used by customer or supplier edit.
        /// </summary>
        [HttpGet]
        [AbpAuthorize]
        public async Task<MatrixConfigurationDto[]> GetMatrixForSelect(string target)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // Enum.TryParse accepts member names and numeric strings; anything else throws
                // InvalidOperationException rather than a user-friendly error.
                if (!Enum.TryParse<MatrixTargetEntity>(target, out var targetEntity))
                    throw new InvalidOperationException($"'{target}' is not a valid {nameof(MatrixTargetEntity)}");

                // Deleted matrices are excluded explicitly, so disabling the filter above makes no
                // difference to the result.
                var matrixes = await _matrixConfigurationRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.TargetEntity == targetEntity && x.IsDeleted == false)
                    .OrderBy(x => x.Name)
                    .ToArrayAsync();

                return ObjectMapper.Map<MatrixConfigurationDto[]>(matrixes);
            }
        }

        /// <summary>
        /// Get options for a parameter.
        /// </summary>
        [HttpPost]
        [AbpAuthorize]
        public async Task<NameValue[]> GetParameterOptions(GetParameterOptionsInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            var functions = IocManager.Instance.ResolveAll<IRiskMatrixConceptFunction>();
            try
            {
                var dbCtx = await _dbContextProvider.GetDbContextAsync();

                // Matching is by exact FunctionName. An unknown name throws
                // RiskMatrixConceptFunctionNotFound, and the finally still releases every resolved
                // function.
                var func = functions.FirstOrDefault(x => x.FunctionName == input.FunctionName);
                if (func is null)
                    throw new UserFriendlyException(L("RiskMatrixConceptFunctionNotFound"));

                // The function receives the name of the parameter being asked about together with
                // input.Parameters, and its options are returned as they come.
                return func.GetParameterOptions(tenantId, dbCtx, input.ParameterName, input.Parameters);
            }
            finally
            {
                ReleaseServiceInstances(functions);
            }
        }

        /// <summary>
        /// Recover deleted matrix.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("RiskMatrixModule.Manage")]
        public async Task RecoverMatrix(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // The filter must be off, otherwise a deleted row could not be found at all.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var entity = await _matrixConfigurationRepository.FirstOrDefaultAsync(
                    x => x.Id == input.Id && x.TenantId == tenantId);

                if (entity is null)
                    throw new UserFriendlyException(L("MatrixConfiguration.Val.NotFound"));

                // Clears all three deletion fields so the row reads as not deleted. A matrix that
                // was never deleted goes through the same update unchanged.
                entity.IsDeleted = false;
                entity.DeletionTime = default;
                entity.DeleterUserId = default;

                await _matrixConfigurationRepository.UpdateAsync(entity);

                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

        #endregion Matrix config CRUD


        #region RiskAssessmentBatchConfig CRUD

        /// <summary>
        /// Create or update risk assessment batch config.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("RiskMatrixModule.Manage")]
        public async Task CreateOrUpdateRiskAssessmentBatchConfig(RiskAssessmentBatchConfigEditInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            // Captured before any work so the job is scheduled under the user who saved the
            // config; the nullable UserId is passed as is.
            var currentUserId = AbpSession.ToUserIdentifier().UserId;

            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // Applies the same per-tenant name rule as matrices, with deleted configs counted.
                await ValidateUniqueKey(tenantId, input);

                RiskAssessmentBatchConfig entity;

                if (input.Id.HasValue)
                {
                    entity = await _riskAssessmentBatchConfigRepository.FirstOrDefaultAsync(
                        x => x.Id == input.Id && x.TenantId == tenantId);

                    if (entity is null)
                        throw new UserFriendlyException(L("RiskAssessmentBatchConfig.Val.NotFound"));

                    entity.Name = input.Name;
                    entity.MatrixId = input.MatrixId;
                    entity.SegmentName = input.SegmentName;
                    entity.ModifiedEntitiesOnly = input.ModifiedEntitiesOnly;
                    entity.NotRegisterIfEqualsToLast = input.NotRegisterIfEqualsToLast;
                    // The schedule is stored as JSON text on the entity.
                    entity.SerializedScheduleConfiguration = input.ScheduleConfiguration.SerializeToJson();

                    await _riskAssessmentBatchConfigRepository.UpdateAsync(entity);
                }
                else
                {
                    entity = await _riskAssessmentBatchConfigRepository.InsertAsync(new RiskAssessmentBatchConfig()
                    {
                        TenantId = tenantId,

                        Name = input.Name,
                        MatrixId = input.MatrixId,
                        SegmentName = input.SegmentName,
                        ModifiedEntitiesOnly = input.ModifiedEntitiesOnly,
                        NotRegisterIfEqualsToLast = input.NotRegisterIfEqualsToLast,
                        SerializedScheduleConfiguration = input.ScheduleConfiguration.SerializeToJson()
                    });
                }

                // Saved before scheduling so a newly inserted entity has its database Id when it
                // reaches ScheduleJob; if saving throws, no job is scheduled.
                await CurrentUnitOfWork.SaveChangesAsync();

                // Runs after both insert and update, so editing a config schedules it again with
                // the new settings.
                RiskAssessmentJobLauncher.ScheduleJob(tenantId, currentUserId, entity);
            }
        }

        /// <summary>
        /// Mirrors the matrix name check for batch configs: the config's own row is excluded on
        /// edit, and deleted configs count because the caller disables the soft-delete filter.
        /// </summary>
        private async Task ValidateUniqueKey(int tenantId, RiskAssessmentBatchConfigEditInput input)
        {
            if (input.Id.HasValue)
            {
                if (await _riskAssessmentBatchConfigRepository.GetAll().AnyAsync(x => x.Id != input.Id && x.Name == input.Name && x.TenantId == tenantId))
                    throw new UserFriendlyException(L("RiskAssessmentBatchConfig.Val.Duplicated"));
            }
            else
            {
                if (await _riskAssessmentBatchConfigRepository.GetAll().AnyAsync(x => x.Name == input.Name && x.TenantId == tenantId))
                    throw new UserFriendlyException(L("RiskAssessmentBatchConfig.Val.Duplicated"));
            }
        }

        /// <summary>
        /// Delete risk assessment batch config.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("RiskMatrixModule.Manage")]
        public async Task DeleteRiskAssessmentBatchConfig(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            var entity = await _riskAssessmentBatchConfigRepository.FirstOrDefaultAsync(
                x => x.Id == input.Id && x.TenantId == tenantId);

            if (entity is null)
                throw new UserFriendlyException(L("RiskAssessmentBatchConfig.Val.NotFound"));

            // The soft-delete filter is active for the lookup above, so an already deleted config
            // reports NotFound.
            await _riskAssessmentBatchConfigRepository.DeleteAsync(entity);

            await CurrentUnitOfWork.SaveChangesAsync();

            // Unscheduling happens only after the deletion is saved, so a failed save leaves the
            // job scheduled.
            RiskAssessmentJobLauncher.UnscheduleJob(tenantId, entity);
        }

        /// <summary>
        /// Get risk assessment batch config for edit.
        /// </summary>
        [HttpGet]
        [AbpAuthorize("RiskMatrixModule.Manage")]
        public async Task<RiskAssessmentBatchConfigEditDto> GetRiskAssessmentBatchConfigForEdit(EntityDto<long> input)
        {
            // Stays null for a new config (Id 0), and the client then receives an empty Item.
            RiskAssessmentBatchConfigEditInput? dto = null;
            var tenantId = GetCurrentTenantIdOrCrash();

            // Unlike GetMatrixForEdit, this tests for non-zero, so a negative id is still looked
            // up and reports NotFound.
            if (input.Id != 0)
            {
                var entity = await _riskAssessmentBatchConfigRepository.GetAll().AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

                if (entity is null)
                    throw new UserFriendlyException(L("RiskAssessmentBatchConfig.Msg.NotFound"));

                dto = ObjectMapper.Map<RiskAssessmentBatchConfigEditInput>(entity);
            }

            //matrixes
            var matrixes = await _matrixConfigurationRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.IsDeleted == false)
                .OrderBy(x => x.Name)
                .ToArrayAsync();

            //segments
            string[] segmentNames = {
                "App.PeopleModule.Segments.AllCustomers",
                "App.PeopleModule.Segments.AllCustomers.PF",
                "App.PeopleModule.Segments.AllCustomers.PJ",
                "App.PeopleModule.Segments.AllSuppliers",
                "App.PeopleModule.Segments.AllSuppliers.PF",
                "App.PeopleModule.Segments.AllSuppliers.PJ",
            };

            // Segments are discovered for the tenant, then cut down to the six all-customers and
            // all-suppliers names listed above and sorted by display name.
            var sdis = new SegmentDiscoverer();
            var segments = (await sdis.GetSegmentsAsync(tenantId))
                .Where(x => segmentNames.Contains(x.Name))
                .OrderBy(x => x.DisplayName)
                .ToArray();

            // Matrixes lists every non-deleted matrix of the tenant, whatever its target entity.
            return new RiskAssessmentBatchConfigEditDto()
            {
                Item = dto,
                Matrixes = ObjectMapper.Map<MatrixConfigurationDto[]>(matrixes),
                Segments = segments,
            };
        }

        /// <summary>
        /// Get risk assessment batch configs to show in the list for editing.
        /// </summary>
        [HttpPost]
        [AbpAuthorize]
        public async Task<FullPagedResultDto<RiskAssessmentBatchConfigDto>> GetRiskAssessmentBatchConfigForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // Loads each row's Matrix along with it for the DTO mapping. The deleted/active
                // split and the two counts work as in GetMatrixForList.
                var query = _riskAssessmentBatchConfigRepository.GetAll()
                    .AsNoTracking()
                    .Include(p => p.Matrix)
                    .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(input.Filter.IsPresent(), x => x.Name.Contains(input.Filter));

                var totalUnfilteredCount = await _riskAssessmentBatchConfigRepository.CountAsync(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems);
                var totalCount = await query.CountAsync();

                var dbResultList = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();
                var dtoList = ObjectMapper.Map<List<RiskAssessmentBatchConfigDto>>(dbResultList);

                return new FullPagedResultDto<RiskAssessmentBatchConfigDto>(totalCount, totalUnfilteredCount, dtoList);
            }
        }

        /// <summary>
        /// Launches a specific job.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("RiskMatrixModule.Manage")]
        public async Task LaunchRiskAssessmentJob(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            var entity = await _riskAssessmentBatchConfigRepository.GetAll().AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

            if (entity is null)
                throw new UserFriendlyException(L("RiskAssessmentBatchConfig.Msg.NotFound"));

            // Hands the config to the injected launcher together with the current user's id;
            // UserId!.Value throws InvalidOperationException if the session has no user id.
            _jobLauncher.LaunchBackgroundJob(tenantId, AbpSession.UserId!.Value, entity);
        }

        /// <summary>
        /// Recover deleted risk assessment batch config.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("RiskMatrixModule.Manage")]
        public async Task RecoverRiskAssessmentBatchConfig(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var entity = await _riskAssessmentBatchConfigRepository.FirstOrDefaultAsync(
                    x => x.Id == input.Id && x.TenantId == tenantId);

                if (entity is null)
                    throw new UserFriendlyException(L("RiskAssessmentBatchConfig.Val.NotFound"));

                // Clears the deletion fields as RecoverMatrix does; no job scheduling call is made
                // here.
                entity.IsDeleted = false;
                entity.DeletionTime = default;
                entity.DeleterUserId = default;

                await _riskAssessmentBatchConfigRepository.UpdateAsync(entity);

                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

        #endregion RiskAssessmentBatchConfig CRUD



        /// <summary>
        /// Loads one assessment by id and expands it into a DTO, or returns null when no row
        /// matches. A null tenantId skips the tenant condition; the chain walks pass null so
        /// previous assessments are fetched by id alone. The expansion then uses the assessment's
        /// own TenantId.
        /// </summary>
        private async Task<RiskAssessmentDto?> GetAssessmentAsync(int? tenantId, long id)
        {
            var assessment = await _riskAssessmentRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.Id == id)
                .WhereIf(tenantId.HasValue, x => x.TenantId == tenantId)
                .FirstOrDefaultAsync();

            if (assessment is null) return null;

            return await GetAssessmentAsync(assessment.TenantId, assessment);
        }

        /// <summary>
        /// Builds the DTO with its concept rows in Index order. Each row is matched to the matrix's
        /// stored concept by Index to fill gaps: a blank Name takes the config name or the index as
        /// text, a missing Weight takes the config weight or -1, and a blank DataSetColumnName gets
        /// a label from GetDataSetColumnNameAsync. For example, a row at Index 3 with no saved name
        /// and no config at Index 3 gets Name "3", Weight -1 and column name "?".
        /// </summary>
        private async Task<RiskAssessmentDto?> GetAssessmentAsync(int tenantId, RiskAssessment? assessment)
        {
            if (assessment is null) return null;

            Concept? config;

            MatrixConfiguration? matrix;
            // The matrix is read with the soft-delete filter off, so assessments made against a
            // matrix that was later deleted still expand. The lookup uses the id alone.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                matrix = await _matrixConfigurationRepository.GetAll().AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == assessment.MatrixId);
            }

            // The concept configs come from the matrix's serialized collection, the same one
            // CreateOrUpdateMatrix writes sorted by Index.
            var conceptConfigs = matrix.SerializedConcepts.DeserializeConceptCollection();

            var concepts = await _riskAssessmentConceptRepository.GetAll().AsNoTracking()
                .Where(x => x.AssessmentId == assessment.Id)
                .OrderBy(x => x.Index)
                .ToListAsync();

            var assessmentDto = ObjectMapper.Map<RiskAssessmentDto>(assessment);

            foreach (var concept in concepts)
            {
                // config is declared outside the loop but reassigned on each pass, so a row
                // without a match gets null rather than the previous row's config.
                config = conceptConfigs.FirstOrDefault(x => x.Index == concept.Index);

                var conceptDto = ObjectMapper.Map<RiskAssessmentConceptDto>(concept);

                if (string.IsNullOrWhiteSpace(conceptDto.Name))
                {
                    // Convert.ToString renders the index as plain text; for example, 3 becomes
                    // "3".
                    conceptDto.Name = config?.Name ?? Convert.ToString(concept.Index);
                }
                if (!conceptDto.Weight.HasValue)
                {
                    // -1 marks a weight that neither the stored row nor the matrix supplies.
                    conceptDto.Weight = config?.Weight ?? -1;
                }
                if (string.IsNullOrWhiteSpace(conceptDto.DataSetColumnName))
                {
                    // Reached only for rows without a stored column name; the first such call
                    // fills both caches.
                    conceptDto.DataSetColumnName = await GetDataSetColumnNameAsync(tenantId, config);
                }

                assessmentDto.Concepts.Add(conceptDto);
            }

            return assessmentDto;
        }

        /// <summary>
        /// Get risk assessment details for customer.
        /// </summary>
        [HttpGet]
        [AbpAuthorize("RiskMatrixModule")]
        public async Task<RiskAssessmentDetailsDto> GetRiskAssessmentDetailsForCustomer(long customerId)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // Includes the customer's RiskAssessment navigation, which is mapped below as
            // dto.Assessment without its concepts being expanded.
            var customer = await _customerRepository.GetAll()
                .AsNoTracking()
                .Include(p => p.RiskAssessment)
                .FirstOrDefaultAsync(x => x.Id == customerId && x.TenantId == tenantId);

            if (customer is null)
                throw new UserFriendlyException(L("AppService.Msg.CustomerNotFound"));


            // Collects the ids of every matrix that has produced an assessment for this customer.
            // The Contains query below returns each matching matrix once, whatever duplicates this
            // list holds.
            var matrixids = await _riskAssessmentRepository.GetAll()
                .AsNoTracking()
                .Distinct()
                .Where(x => x.CustomerId == customer.Id)
                .Select(x => x.MatrixId)
                .ToListAsync();

            // This query has no tenant condition of its own; the ids come from assessments of a
            // customer already checked against the tenant. The soft-delete filter is on, so
            // deleted matrices drop out.
            var matrixes = await _matrixConfigurationRepository.GetAll()
                .AsNoTracking()
                .Where(x => matrixids.Contains(x.Id))
                .ToListAsync();

            var dto = new RiskAssessmentDetailsDto();
            dto.Id = customer.Id;
            // The person is loaded with its IdentificationType so the mapping to PersonDto2 can
            // include it.
            dto.Person = ObjectMapper.Map<PersonDto2>(
                await _personRepository.GetAll().AsNoTracking().Include(p => p.IdentificationType).FirstOrDefaultAsync(x => x.Id == customer.PersonId));
            dto.Matrixes = ObjectMapper.Map<MatrixConfigurationDto[]>(matrixes);
            dto.Assessment = ObjectMapper.Map<RiskAssessmentDto>(customer.RiskAssessment);

            return dto;
        }

        /// <summary>
        /// Get risk assessment details for supplier.
        /// </summary>
        [HttpGet]
        [AbpAuthorize("RiskMatrixModule")]
        public async Task<RiskAssessmentDetailsDto> GetRiskAssessmentDetailsForSupplier(long supplierId)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // Follows the same flow as the customer variant, keyed on SupplierId and the
            // supplier's PersonId.
            var supplier = await _supplierRepository.GetAll()
                .AsNoTracking()
                .Include(p => p.RiskAssessment)
                .FirstOrDefaultAsync(x => x.Id == supplierId && x.TenantId == tenantId);

            if (supplier is null)
                throw new UserFriendlyException(L("AppService.Msg.SupplierNotFound"));


            var matrixids = await _riskAssessmentRepository.GetAll()
                .AsNoTracking()
                .Distinct()
                .Where(x => x.SupplierId == supplier.Id)
                .Select(x => x.MatrixId)
                .ToListAsync();

            var matrixes = await _matrixConfigurationRepository.GetAll()
                .AsNoTracking()
                .Where(x => matrixids.Contains(x.Id))
                .ToListAsync();

            var dto = new RiskAssessmentDetailsDto();
            dto.Id = supplier.Id;
            dto.Person = ObjectMapper.Map<PersonDto2>(
                await _personRepository.GetAll().AsNoTracking().Include(p => p.IdentificationType).FirstOrDefaultAsync(x => x.Id == supplier.PersonId));
            dto.Matrixes = ObjectMapper.Map<MatrixConfigurationDto[]>(matrixes);
            dto.Assessment = ObjectMapper.Map<RiskAssessmentDto>(supplier.RiskAssessment);

            return dto;
        }

        /// <summary>
        /// Load a bunch of assessments to ease of navigation.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("RiskMatrixModule")]
        public async Task<LoadAssessmensOutput> LoadAssessments(LoadAssessmentsInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // The matrix must belong to the tenant and must not be deleted. Its TargetEntity
            // decides whether EntityId is compared with CustomerId or with SupplierId.
            var matrix = await _matrixConfigurationRepository.GetAll()
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == input.MatrixId && x.TenantId == tenantId);

            if (matrix is null)
                throw new UserFriendlyException(L("MatrixConfiguration.Val.NotFound"));


            // Assessments are linked through PrevAssessmentId and NextAssessmentId. The row whose
            // NextAssessmentId is unset is the end of the chain and the starting point of the
            // walk.
            var q = _riskAssessmentRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.MatrixId == matrix.Id)
                    .WhereIf(matrix.TargetEntity == MatrixTargetEntity.Customer, x => x.CustomerId == input.EntityId)
                    .WhereIf(matrix.TargetEntity == MatrixTargetEntity.Supplier, x => x.SupplierId == input.EntityId)
                    .Where(x => x.NextAssessmentId == default);

            // Only the first matching row is used; if there is none, the request fails with
            // LastAssessmentNotFound.
            var assessment = await q.FirstOrDefaultAsync();
            if (assessment is null)
                throw new UserFriendlyException(L("AppService.Msg.LastAssessmentNotFound"));


            var response = new List<RiskAssessmentDto>(8);

            var assessmentDto = await GetAssessmentAsync(tenantId, assessment);
            if (assessmentDto is not null)
            {
                response.Add(assessmentDto);

                // Trace: the latest assessment is added first, then each pass increments maxIndex
                // and follows PrevAssessmentId. Passes run for maxIndex 1 through 4, so at most
                // four earlier assessments are added, five in all, newest first. The walk stops
                // sooner when an assessment has no previous id or the previous id no longer loads.
                var maxIndex = 0;

                do
                {
                    ++maxIndex;
                    if (!assessmentDto.PrevAssessmentId.HasValue)
                        break;

                    // Passing default selects the int? overload, so the previous assessment is
                    // looked up without a tenant condition.
                    assessmentDto = await GetAssessmentAsync(default, assessmentDto.PrevAssessmentId.Value);
                    if (assessmentDto is not null)
                    {
                        response.Add(assessmentDto);
                    }
                } while (maxIndex < 4 && assessmentDto is not null);
            }

            return new LoadAssessmensOutput() { Assessments = response.ToArray() };
        }

        /// <summary>
        /// Loads previous assessments (the target and up to 5 previous).
        /// </summary>
        [HttpGet]
        public async Task<RiskAssessmentDto[]> LoadPrevAssessments(long riskAssessmentId)
        {
            // Only the class-level AbpAuthorize applies here, with no RiskMatrixModule permission.
            var tenantId = GetCurrentTenantIdOrCrash();

            var response = new List<RiskAssessmentDto>(8);
            // The first lookup is tenant-filtered, but the five follow-up lookups by
            // PrevAssessmentId are not. The result holds at most six assessments, newest first.
            var dto = await GetAssessmentAsync(tenantId, riskAssessmentId);
            if (dto is not null)
            {
                response.Add(dto);

                for (int i = 0; i < 5; i++)
                {
                    if (dto.PrevAssessmentId.HasValue)
                    {
                        dto = await GetAssessmentAsync(default(int?), dto.PrevAssessmentId.Value);
                        if (dto is not null)
                        {
                            response.Add(dto);
                        }
                    }
                    else break;
                }
            }

            return response.ToArray();
        }

        /// <summary>
        /// Fills _dataSets on the first call only. Later calls return at once whatever tenantId
        /// they pass, so the instance keeps the first tenant's data sets. A service reporting the
        /// same ServiceName as an earlier one overwrites that entry.
        /// </summary>
        private async Task CacheDataSetsAsync(int tenantId)
        {
            if (_dataSets is not null)
                return;

            _dataSets = new Dictionary<string, DataSet[]>(32);

            var services = IocManager.Instance.ResolveAll<ISegmentedInfoService>();
            try
            {
                foreach (var service in services)
                {
                    _dataSets[service.ServiceName] = await service.GetDataSetsAsync(tenantId);
                }
            }
            finally
            {
                ReleaseServiceInstances(services);
            }
        }

        /// <summary>
        /// Uses the same once-only pattern for function display names, keyed by FunctionName, with
        /// the last duplicate winning; no tenant is involved.
        /// </summary>
        private void CacheRiskMatrixConceptFunctionNames()
        {
            if (_functionNames is not null)
                return;

            _functionNames = new Dictionary<string, string>();

            var functions = IocManager.Instance.ResolveAll<IRiskMatrixConceptFunction>();
            try
            {
                foreach (var func in functions)
                {
                    _functionNames[func.FunctionName] = func.DisplayName;
                }
            }
            finally
            {
                ReleaseServiceInstances(functions);
            }
        }

        /// <summary>
        /// Gets a friendly name for the concept.
        /// </summary>
        /// <param name="concept">The concept</param>
        private async Task<string> GetDataSetColumnNameAsync(int tenantId, Concept? concept)
        {
            // Label precedence: a null concept gives "?"; a FunctionConcept whose function is
            // registered gives that function's display name; a concept whose service, data set and
            // column are all found gives the column's Name; anything else falls back to
            // concept.Name. Both caches are filled before the checks.
            if (concept is null)
                return "?";

            await CacheDataSetsAsync(tenantId);
            CacheRiskMatrixConceptFunctionNames();

            // A function concept whose function is unknown falls through to the data-set lookup
            // instead of returning straight away.
            if (concept is FunctionConcept func && _functionNames.ContainsKey(func.FunctionName))
            {
                return _functionNames[func.FunctionName];
            }
            if (concept.InfoServiceName.IsPresent() && _dataSets.ContainsKey(concept.InfoServiceName))
            {
                var dataSet = _dataSets[concept.InfoServiceName].FirstOrDefault(x => x.Name == concept.DataSetName);
                if (dataSet is not null)
                {
                    // The column is matched on ColumnName, but its Name is what gets returned.
                    var column = dataSet.Columns.FirstOrDefault(x => x.ColumnName == concept.DataSetColumnName);
                    if (column is not null)
                    {
                        return column.Name;
                    }
                }
            }

            return concept.Name;
        }

        /// <summary>
        /// Takes the arrays returned by ResolveAll directly: array covariance turns an interface
        /// array into object[], so each resolved instance is released, last first, rather than the
        /// array itself.
        /// </summary>
        private static void ReleaseServiceInstances(params object[] services)
        {
            for (var i = services.Length - 1; i >= 0; i--)
                IocManager.Instance.Release(services[i]);
        }
    }
}
