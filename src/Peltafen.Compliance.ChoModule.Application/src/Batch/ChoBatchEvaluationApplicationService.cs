/*
 * Creates, updates, soft-deletes, recovers, lists and details batch control configurations, links
 * them to saved grid configurations, reads their execution records and per-person results, and
 * starts evaluation runs. Every query filters by the tenant id taken from the session, so an id
 * from another tenant yields not found or an empty result. Starting a run checks the tenant's
 * features and the subscription alert for the control, then enqueues a background job that carries
 * the config id. The evaluation itself runs later in that job, not during the call. Some listing
 * methods turn off the soft-delete filter so that deleted configs stay visible for recovery.
 */
using Abp;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.BackgroundJobs;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Abp.UI;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.ChoModule;
using Peltafen.Compliance.ChoModule.Agent;
using Peltafen.Compliance.ChoModule.Batch;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.Grids;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.People;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.People.Suppliers;

namespace Peltafen.Compliance.ChoModule.Batch;

/// <summary>
/// Every method needs the "Cho" permission. Methods that also name "Cho.Tenant.BatchConfig" require
/// both permissions, because RequireAllPermissions is set.
/// </summary>
[AbpAuthorize("Cho")]
[MultiTenancySide(MultiTenancySides.Tenant)]

public class ChoBatchEvaluationApplicationService : ChoAppServiceBase, IChoBatchApplicationService
{

    private readonly TenantManager _tenantManager;
    private readonly UserManager _userManager;
    private readonly IWebHostEnvironment _hostingEnvironment;
    private readonly IBackgroundJobManager _backgroundJobManager;
    private readonly CheckOneRepository _checkOneRepository;
    /// <summary>
    /// Batch control configurations. RecoverBatchControlConfig restores them by clearing IsDeleted,
    /// DeletionTime and DeleterUserId.
    /// </summary>
    private readonly IRepository<CheckOneBatchControlConfig, long> _choBatchControlConfigRepository;
    private readonly IRepository<Supplier, long> _suppliersRepository;
    private readonly IRepository<Customer, long> _customerRepository;
    /// <summary>
    /// Rows linking a saved grid configuration, by GridConfigId, to a control and its two
    /// manual-search flags.
    /// </summary>
    private readonly IRepository<CheckOneBatchControlConfigGrid> _choBatchControlConfigGridRepository;
    /// <summary>
    /// One row per execution of a control. Rows are ordered by CreatedOnUtc or StartedOnUtc below.
    /// </summary>
    private readonly IRepository<CheckOneBatchControlRecord, long> _choBatchControlRecordRepository;
    /// <summary>
    /// Per-person results of an execution, tied to their execution row through ControlRecordId.
    /// </summary>
    private readonly IRepository<CheckOnePersonBatchControlRecord, long> _choPersonBatchControlRecordRepository;
    /// <summary>
    /// Produces the subscription alert that decides whether a run may start and how many people it
    /// will process.
    /// </summary>
    private readonly CheckOneSuscriptionManager _checkOneSuscriptionManager;

    public ChoBatchEvaluationApplicationService(UserManager userManager,
        TenantManager tenantManager,
        IWebHostEnvironment hostingEnvironment,
        IBackgroundJobManager backgroundJobManager,
        CheckOneRepository checkOneRepository,
        IRepository<CheckOneBatchControlConfig, long> choBatchControlConfigRepository,
        IRepository<CheckOneBatchControlRecord, long> choBatchControlRecordRepository,
        IRepository<Supplier, long> suppliersRepository,
        IRepository<Customer, long> customerRepository,
        IRepository<CheckOnePersonBatchControlRecord, long> choPersonBatchControlRecordRepository,
        IRepository<CheckOneBatchControlConfigGrid> choBatchControlConfigGridRepository,
        CheckOneSuscriptionManager checkOneSuscriptionManager
        )
    {
        this._userManager = userManager;
        this._tenantManager = tenantManager;
        this._hostingEnvironment = hostingEnvironment;
        this._suppliersRepository = suppliersRepository;
        this._customerRepository = customerRepository;
        this._checkOneRepository = checkOneRepository;
        this._backgroundJobManager = backgroundJobManager;
        this._choBatchControlConfigRepository = choBatchControlConfigRepository;
        this._choBatchControlRecordRepository = choBatchControlRecordRepository;
        this._choBatchControlConfigGridRepository = choBatchControlConfigGridRepository;
        this._choPersonBatchControlRecordRepository = choPersonBatchControlRecordRepository;
        this._checkOneSuscriptionManager=checkOneSuscriptionManager;
    }


    [HttpPost]
    [AbpAuthorize("Cho", "Cho.Tenant.BatchConfig", RequireAllPermissions = true)]
    public async Task<CheckOneBatchControlConfigDto> CreateOrUpdateBatchControlConfig(CheckOneBatchControlConfigEditInput input)
    {
        // The session tenant scopes every lookup and replaces whatever TenantId the mapped input
        // carries.
        int tenantId = GetCurrentTenantIdOrCrash();
        // This mapped entity, including any Id from the input, is what gets inserted or updated
        // below.
        CheckOneBatchControlConfig choBatchControlConfig = ObjectMapper.Map<CheckOneBatchControlConfig>(input);

        if (input.Id.HasValue)
        {
            // Existence is checked within the tenant, so an id that belongs to another tenant
            // reports not found instead of being overwritten.
            var exists = await _choBatchControlConfigRepository.GetAll().AnyAsync(x => x.Id == input.Id && x.TenantId == tenantId);

            if (!exists)
            {
                throw new UserFriendlyException(L("Cho.BatchControlConfig.NotFound"));
            }

            // Names must be unique per tenant. Excluding the config's own Id lets it be saved with
            // its current name. Soft-deleted configs are hidden by the default filter, so their
            // names can be reused.
            var duplicated = await _choBatchControlConfigRepository.FirstOrDefaultAsync(x => x.Name == input.Name && x.TenantId == tenantId && x.Id != input.Id);

            if (duplicated != null)
            {
                throw new UserFriendlyException(L("Cho.BatchControlConfig.Duplicated"));
            }

            // The pair of SegmentName and SearchModifiedPeopleOnly must also be unique per tenant.
            // For example, if a config exists on segment "S" with true, a second config on "S"
            // with true is rejected, while "S" with false is accepted.
            var duplicatedEv = await _choBatchControlConfigRepository.FirstOrDefaultAsync(x => x.SearchModifiedPeopleOnly == input.SearchModifiedPeopleOnly && x.SegmentName == input.SegmentName && x.TenantId == tenantId && x.Id != input.Id);

            if (duplicatedEv != null)
            {
                throw new UserFriendlyException(L("Cho.BatchControlConfig.EvDuplicated"));
            }

            var entityToMap = ObjectMapper.Map<CheckOneBatchControlConfig>(input);

            choBatchControlConfig.TenantId = tenantId;

            choBatchControlConfig = await _choBatchControlConfigRepository.UpdateAsync(choBatchControlConfig);
        }
        else
        {
            // Creating applies the same two uniqueness rules, but there is no own Id to exclude.
            var duplicated = await _choBatchControlConfigRepository.FirstOrDefaultAsync(x => x.Name == input.Name && x.TenantId == tenantId);

            if (duplicated != null)
            {
                throw new UserFriendlyException(L("Cho.BatchControlConfig.Duplicated"));
            }

            var duplicatedEv = await _choBatchControlConfigRepository.FirstOrDefaultAsync(x => x.SearchModifiedPeopleOnly == input.SearchModifiedPeopleOnly && x.SegmentName == input.SegmentName && x.TenantId == tenantId);

            if (duplicatedEv != null)
            {
                throw new UserFriendlyException(L("Cho.BatchControlConfig.EvDuplicated"));
            }

            var entityToMap = ObjectMapper.Map<CheckOneBatchControlConfig>(input);

            choBatchControlConfig.TenantId = tenantId;

            choBatchControlConfig = await _choBatchControlConfigRepository.InsertAsync(choBatchControlConfig);
        }

        // Saving before mapping lets the returned DTO carry the database-generated Id of a newly
        // inserted config.
        await CurrentUnitOfWork.SaveChangesAsync();
        return ObjectMapper.Map<CheckOneBatchControlConfigDto>(choBatchControlConfig);
    }

    [HttpPost]
    [AbpAuthorize("Cho", "Cho.Tenant.BatchConfig", RequireAllPermissions = true)]
    public async Task DeleteBatchControlConfig(EntityDto input)
    {
        int tenantId = GetCurrentTenantIdOrCrash();
        // The lookup is by id and tenant. An already deleted config is hidden by the soft-delete
        // filter and so reports not found.
        var controlConfig = await _choBatchControlConfigRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
        if (controlConfig == null)
        {
            throw new UserFriendlyException(L("Cho.BatchControlConfig.NotFound"));
        }
        // Because the entity is soft-deletable, this marks the row as deleted rather than removing
        // it. RecoverBatchControlConfig reverses the mark.
        await _choBatchControlConfigRepository.DeleteAsync(controlConfig);
        await CurrentUnitOfWork.SaveChangesAsync();
    }


    [HttpGet]
    public async Task<CheckOneBatchControlConfigEditInput> GetBatchControlConfigForEdit(EntityDto input)
    {
        int tenantId = GetCurrentTenantIdOrCrash();
        var controlConfigEntity = await _choBatchControlConfigRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
        if (controlConfigEntity == null)
        {
            throw new UserFriendlyException(L("Cho.BatchControlConfig.NotFound"));
        }
        return ObjectMapper.Map<CheckOneBatchControlConfigEditInput>(controlConfigEntity);
    }

    [HttpPost]
    [AbpAuthorize("Cho", "Cho.Tenant.BatchConfig", RequireAllPermissions = true)]
    public async Task LaunchBatchControlProcess(EntityDto input)
    {
        int tenantId = GetCurrentTenantIdOrCrash();

        // The config must exist in this tenant before any feature or subscription check runs.
        var iteRecord = await _choBatchControlConfigRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
        if (iteRecord == null)
        {
            throw new UserFriendlyException(L("Cho.BatchControlConfig.NotFound"));
        }

        var tenant = _tenantManager.GetById(tenantId);
        var tenantName = tenant?.Name;

        // Features are matched by name. "Cho" counts as enabled only when its value is exactly the
        // lowercase string "true", so "True" fails the check below.
        var features = this._tenantManager.GetFeatureValues(tenantId);
        var choEnabled = features.Where((NameValue t) => t.Name == "Cho" && t.Value == "true").FirstOrDefault();
        var PlanSelected = features.Where((NameValue t) => t.Name == "Cho.PlanSelected").FirstOrDefault();
        var NSEEnabled = features.Where((NameValue t) => t.Name == "Cho.NSEEnabled").FirstOrDefault();
        bool NSE = false;

        if (choEnabled == null)
        {
            throw new UserFriendlyException(L("Cho.Reporting.FeatureNotAvailable"));
        }
        if (PlanSelected == null)
        {
            throw new UserFriendlyException(L("Cho.Reporting.PlanNotSelected"));
        }
        // The NSE feature value must parse as a boolean, either "true" or "false" in any letter
        // case. A value such as "1" stops the launch.
        if (!bool.TryParse(NSEEnabled.Value, out NSE))
        {
            throw new UserFriendlyException(L("Cho.Reporting.NSENotSetted"));
        }

        // The alert for this control decides whether the run may start. Its PeopleToProcess
        // becomes the job's TotalToProcess.
        var controlAlert = await GetAlertBatchEvaluationSuscription(iteRecord.Id);
        if (controlAlert.StopProcess)
        {
            throw new UserFriendlyException(L("Cho.BatchControlConfig.MMQCOverflowed"));
        }
        // The job arguments get a new sequential GUID as the execution id, plus the tenant and
        // user from the session, the selected plan value and the NSE flag.
        CheckOneExecuteBatchEvaluationArgs evalovatest = new CheckOneExecuteBatchEvaluationArgs()
        {
            ExecutionId = SequentialGuidGenerator.Instance.Create().ToString(),
            TenantId = tenantId,
            TenantName = tenantName,
            User = this.AbpSession.ToUserIdentifier(),
            Plan = PlanSelected.Value,
            CantidadElementosInfo = 50,
            InlcuirNSE = NSE,
            TotalToProcess = controlAlert.PeopleToProcess,
            Args = new JobArgCollection()
                    {
                        new JobArg()
                        {
                            // The job receives the config only through this named argument, as the
                            // id's decimal string; for example, id 42 becomes "42".
                            Name = "CheckOneBatchControlConfig",
                            Value = iteRecord.Id.ToString()
                        }
                    }
        };
        // The call only queues the job. The evaluation runs later in the background, so this
        // method returns without waiting for it.
        await _backgroundJobManager.EnqueueAsync<ChoBatchEvaluationAsyncBackgroundJob, CheckOneExecuteBatchEvaluationArgs>(
            evalovatest,
            priority: BackgroundJobPriority.Normal

            );

    }

    [HttpPost]
    [AbpAuthorize("Cho", "Cho.Tenant.BatchConfig", RequireAllPermissions = true)]
    public async Task RecoverBatchControlConfig(EntityDto input)
    {
        int tenantId = GetCurrentTenantIdOrCrash();
        // The soft-delete filter must be off here; otherwise a deleted config could not be found
        // to restore.
        using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
        {
            var controlConfig = await _choBatchControlConfigRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (controlConfig == null)
            {
                throw new UserFriendlyException(L("Cho.BatchControlConfig.NotFound"));
            }
            // Clearing all three deletion fields makes the config match the default soft-delete
            // filter again, so ordinary queries see it.
            controlConfig.IsDeleted = false;
            controlConfig.DeletionTime = null;
            controlConfig.DeleterUserId = null;
            await _choBatchControlConfigRepository.UpdateAsync(controlConfig);
            await CurrentUnitOfWork.SaveChangesAsync();
        }
    }

    [HttpPost]
    public async Task<IList<CheckOneBatchControlConfigDto>> GetBatchControlConfigForSelectorUIList()
    {
        // With the filter off, the selector lists deleted configs as well as active ones.
        using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
        {
            int tenantId = GetCurrentTenantIdOrCrash();

            var tmp = await _choBatchControlConfigRepository.GetAll().Where(x => x.TenantId == tenantId).ToListAsync();

            return ObjectMapper.Map<List<CheckOneBatchControlConfigDto>>(tmp);
        }
    }

    [HttpPost]
    public async Task<PagedResultDto<CheckOneBatchControlConfigDto>> GetBatchControlConfigForUIList(CheckOneBatchControlConfigListInput input)
    {
        using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            // With the filter off, the IsDeleted == ShowDeletedItems test picks one set: true
            // shows only deleted configs and false only active ones. Filter text is matched as a
            // substring of Name.
            var query = _choBatchControlConfigRepository.GetAll()
                .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                .WhereIf(!input.Filter.IsNullOrEmpty(), x => x.Name.Contains(input.Filter));

            // The total is counted before paging, so the client can compute the page count.
            var totalCount = await query.CountAsync();

            // Sorting is a dynamic LINQ string taken from the input, such as "Name desc". PageBy
            // skips SkipCount rows and takes MaxResultCount, so a skip of 20 and a maximum of 10
            // return rows 21 to 30, while totalCount may be larger.
            var entityToMapList = await query
                .OrderBy(input.Sorting)
                .PageBy(input)
                .ToListAsync();

            return new PagedResultDto<CheckOneBatchControlConfigDto>(
                totalCount,
                ObjectMapper.Map<List<CheckOneBatchControlConfigDto>>(entityToMapList)
                    );
        }
    }

    #region Batch Control Config Grid
    /// <summary>
    /// Actualiza la configuración de grid asociada a un control
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    [HttpPost]
    [AbpAuthorize("Cho", "Cho")]
    public async Task<CheckOneBatchControlConfigGridDto> UpdateBatchControlConfigGrid(CheckOneBatchControlConfigGridDto input)
    {
        int tenantId = GetCurrentTenantIdOrCrash();

        // Existing links for this grid config are removed first, so each call leaves at most the
        // one row inserted below.
        await _choBatchControlConfigGridRepository.DeleteAsync(t => t.GridConfigId == input.GridConfigId && t.TenantId == tenantId);

        var rpRolePDFPermissions = ObjectMapper.Map<CheckOneBatchControlConfigGrid>(input);

        // A link is inserted only if at least one of ControlId, IncluirBusquedasManuales or
        // SoloBusquedasManuales has a value. When all three are null, the call just clears the
        // link and returns the unsaved mapped input.
        if (input.ControlId.HasValue || input.IncluirBusquedasManuales.HasValue || input.SoloBusquedasManuales.HasValue)
        {
            rpRolePDFPermissions.TenantId = tenantId;

            await _choBatchControlConfigGridRepository.InsertAsync(rpRolePDFPermissions);

            await CurrentUnitOfWork.SaveChangesAsync();
        }

        return ObjectMapper.Map<CheckOneBatchControlConfigGridDto>(rpRolePDFPermissions);
    }
    /// <summary>
    /// Duplica la configuración de grid de otro grid
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    [HttpPost]
    [AbpAuthorize("Cho", "Cho")]
    public async Task<CheckOneBatchControlConfigGridDto> DuplicateBatchControlConfigGrid(CheckOneBatchControlConfigGridDto input)
    {
        int tenantId = GetCurrentTenantIdOrCrash();
        // CopyFromGridConfigId must have a value, because .Value is read without a check. The
        // source link is looked up within the tenant.
        var entity = await _choBatchControlConfigGridRepository.FirstOrDefaultAsync(x => x.GridConfigId == input.CopyFromGridConfigId.Value && x.TenantId == tenantId);

        var rpRolePDFPermissions = ObjectMapper.Map<CheckOneBatchControlConfigGrid>(input);

        // When no source link exists, nothing is deleted or inserted, and the mapped input is
        // returned unchanged.
        if (entity != null)
        {

            await _choBatchControlConfigGridRepository.DeleteAsync(t => t.GridConfigId == input.GridConfigId && t.TenantId == tenantId);

            rpRolePDFPermissions.TenantId = tenantId;
            // Only the three link values are copied from the source. GridConfigId stays the target
            // taken from the input.
            rpRolePDFPermissions.ControlId = entity.ControlId;
            rpRolePDFPermissions.IncluirBusquedasManuales = entity.IncluirBusquedasManuales;
            rpRolePDFPermissions.SoloBusquedasManuales = entity.SoloBusquedasManuales;

            await _choBatchControlConfigGridRepository.InsertAsync(rpRolePDFPermissions);

            await CurrentUnitOfWork.SaveChangesAsync();
        }

        return ObjectMapper.Map<CheckOneBatchControlConfigGridDto>(rpRolePDFPermissions);
    }
    /// <summary>
    /// Devuelve la configuración de grid asociada a un control
    /// </summary>
    /// <param name="gridConfigId"></param>
    /// <returns></returns>
    [HttpGet]
    [AbpAuthorize("Cho", "Cho")]
    public async Task<CheckOneBatchControlConfigGridDto> GetBatchControlConfigGrid(long gridConfigId)
    {
        int tenantId = GetCurrentTenantIdOrCrash();
        // A missing link gives null here, and that null is passed to the mapper rather than
        // raising not found.
        var entity = await _choBatchControlConfigGridRepository.FirstOrDefaultAsync(x => x.GridConfigId == gridConfigId && x.TenantId == tenantId);

        return ObjectMapper.Map<CheckOneBatchControlConfigGridDto>(entity);
    }
    #endregion
    /// <summary>
    /// Devuelve las alertas referentes a las suscripciones
    /// </summary>
    /// <param name="controlId"></param>
    /// <returns></returns>
    [HttpGet]
    [AbpAuthorize("Cho", "Cho")]
    public async Task<CheckOneSuscriptionAlertDto> GetAlertBatchEvaluationSuscription(long? controlId)
    {
        int tenantId = GetCurrentTenantIdOrCrash(); 

        // The manager gets the session tenant. controlId may be null.
        return await _checkOneSuscriptionManager.GetAlertBatchEvaluationSuscription(tenantId, controlId);

    }

    /// <summary>
    /// Devuelve la configuración de grids asociados a un control
    /// </summary>
    /// <param name="controlId"></param>
    /// <returns></returns>
    [HttpGet]
    [AbpAuthorize("Cho", "Cho")]
    public CheckOneGridList[] GetConfigGridFromBatchControlConfig(long controlId)
    {
        int tenantId = GetCurrentTenantIdOrCrash();
        // The current user's id is read from the session, because only grids whose configuration
        // that user created are returned.
        var userID = (long)this._userManager.AbpSession.UserId;

        // The projection runs in the database and returns just id and name pairs for the matching
        // links.
        CheckOneGridList[] result = _choBatchControlConfigGridRepository.GetAll()
                                        .Include(x => x.GridConfig)
                                        .Where(x => x.ControlId == controlId
                                                 && x.GridConfig.CreatedById == userID
                                                 && x.TenantId == tenantId)
                                         .Select(a => new CheckOneGridList
                                         {
                                             gridConfigId = a.GridConfig.Id,
                                             gridConfigName = a.GridConfig.GridConfigName
                                         }).ToArray();

        return result;
    }
    [HttpGet]
    public async Task<CheckOneBatchControlDetails> GetBatchControlConfigForDetails(EntityDto input)
    {
        int tenantId = GetCurrentTenantIdOrCrash();

        var entity =
            await _choBatchControlConfigRepository.GetAll()
                                                  .FirstOrDefaultAsync(x =>
                                                                        x.Id == input.Id &&
                                                                        x.TenantId == tenantId);

        var control = entity;
        if (control == null)
        {
            throw new UserFriendlyException(L("Cho.BatchControlConfig.NotFound"));
        }
        // The latest execution is the record with the greatest CreatedOnUtc for this control. With
        // no records, LastControlExecution is null.
        var lastRecord = await _choBatchControlRecordRepository.GetAll()
                                                               .Where(x => x.ControlId == control.Id && x.TenantId == tenantId)
                                                               .OrderByDescending(x => x.CreatedOnUtc)
                                                               .Take(1)
                                                               .FirstOrDefaultAsync();

        // The segment is looked up by the config's stored SegmentName within the tenant. If it is
        // not found, that raw name is shown as the display name.
        var sd = new SegmentDiscoverer();
        var segment = await sd.FindAsync(tenantId: tenantId, name: control.SegmentName);

        return new CheckOneBatchControlDetails()
        {
            Control = ObjectMapper.Map<CheckOneBatchControlConfigDto>(entity),
            SegmentDisplayName = segment != null ? segment.DisplayName : control.SegmentName,
            LastControlExecution = lastRecord == null ? null : ObjectMapper.Map<CheckOneBatchControlRecordDto>(lastRecord),

        };
    }

    [HttpPost]
    public async Task<PagedResultDto<CheckOneBatchControlRecordListDto>> GetBatchControlRecordsForUIList(CheckOneBatchControlRecordListInput input)
    {
        int tenantId = GetCurrentTenantIdOrCrash();
        // Records are restricted to one control in this tenant, then counted, sorted and paged the
        // same way as the config list.
        var query = _choBatchControlRecordRepository.GetAll()
            .Where(x => x.ControlId == input.ControlId && x.TenantId == tenantId);
        var totalCount = await query.CountAsync();
        var result = await query
            .OrderBy(input.Sorting)
            .PageBy(input)
            .ToListAsync();
        return new PagedResultDto<CheckOneBatchControlRecordListDto>(
          totalCount,
          ObjectMapper.Map<List<CheckOneBatchControlRecordListDto>>(result));
    }
    [HttpPost]
    public async Task<PagedResultDto<CheckOneBatchControlRecordListDto>> GetBatchControlRecordsForGrid(CheckOneBatchControlRecordListInput input)
    {
        int tenantId = GetCurrentTenantIdOrCrash();
        // This returns every record of the control, newest start first, with Control loaded, and
        // no paging. The count is taken from the loaded list.
        var result = await _choBatchControlRecordRepository.GetAllIncluding(a => a.Control)
            .Where(x => x.ControlId == input.ControlId && x.TenantId == tenantId)
            .OrderByDescending(a => a.StartedOnUtc)
               .ToListAsync();
        return new PagedResultDto<CheckOneBatchControlRecordListDto>(
          result.Count(),
          ObjectMapper.Map<List<CheckOneBatchControlRecordListDto>>(result));
    }

    [HttpPost]
    public async Task<PagedResultDto<CheckOnePersonBatchControlRecordDto>> GetPersonBatchControlRecordsForUIList(CheckOnePersonBatchControlRecordListInput input)
    {
        int tenantId = GetCurrentTenantIdOrCrash();
        // Person is included so the filter can search its Name, IdTributaria and Identification by
        // substring. A match in any one of the three keeps the row.
        var query = _choPersonBatchControlRecordRepository.GetAll().Include(x => x.Person).Where(x => x.ControlRecordId == input.RecordControlId && x.TenantId == tenantId)
             .WhereIf(!input.Filter.IsNullOrEmpty(), p => p.Person.Name.Contains(input.Filter) || p.Person.IdTributaria.Contains(input.Filter) || p.Person.Identification.Contains(input.Filter));

        // The total counts the filtered rows before paging.
        var totalCount = await query.CountAsync(); 

        var entityToMapList = await query
            .OrderBy(input.Sorting)
            .PageBy(input)
            .ToListAsync();

        return new PagedResultDto<CheckOnePersonBatchControlRecordDto>(
            totalCount,
            ObjectMapper.Map<List<CheckOnePersonBatchControlRecordDto>>(entityToMapList)
                );
    }
}
