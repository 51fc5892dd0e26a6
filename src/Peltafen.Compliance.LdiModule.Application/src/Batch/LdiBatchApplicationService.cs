/*
 * Serves the tenant-side HTTP endpoints for batch control configurations. These endpoints create,
 * edit, soft-delete and recover configurations, keep a schedule for each one, queue evaluation and
 * export background jobs, list execution records and evaluated people, and build a PDF report.
 * Each public method first resolves the current tenant id and adds it to its lookups, so an id
 * from another tenant is reported as not found. A schedule is stored twice: as JSON in
 * SerializedScheduleConfiguration on the configuration entity, and as a Hangfire recurring job
 * named "Ldi.BatchControlConfig:{id}@{tenant}". ScheduleBatchControlProcess writes both copies and
 * DeleteBatchControlConfig clears both, while GetBatchControlConfigForSchedule reads the JSON back
 * and checks the latest execution against Hangfire job history.
 */
using Abp;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.BackgroundJobs;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Abp.Timing;
using Abp.UI;
using Hangfire;
using Hangfire.Storage.Monitoring;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Transactions;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Export;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.LdiModule.Alerts;
using Peltafen.Compliance.Storage;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.LdiModule.Batch
{
    /// <summary>
    /// Every method needs the Ldi.Tenant.Ui permission. Methods that repeat the attribute with
    /// Ldi.Tenant.Ui.Config and RequireAllPermissions need both permissions.
    /// </summary>
    [AbpAuthorize("Ldi.Tenant.Ui")]
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class LdiBatchApplicationService : LdiApplicationServiceBase, ILdiBatchApplicationService
    {
        private readonly UserManager _userManager;
        private readonly IWebHostEnvironment _hostingEnvironment;
        /// <summary>
        /// Queues the evaluation and export jobs. The id returned for an evaluation job is handed
        /// to the task status service so the execution can later be matched to its Hangfire job.
        /// </summary>
        private readonly IBackgroundJobManager _backgroundJobManager;
        /// <summary>
        /// Holds the generated report bytes under the file token that GetBatchControlReport returns
        /// to the caller.
        /// </summary>
        private readonly ITempFileCacheManager _tempFileCacheManager;
        /// <summary>
        /// Creates execution entries when an evaluation is launched, and is later asked for the job
        /// id of an execution when its displayed state is checked.
        /// </summary>
        private readonly TaskStatusService _taskStatusService;
        /// <summary>
        /// Supplies the per-result evaluation counts shown in the batch report.
        /// </summary>
        private readonly EvaluationRepository _evaluationRepository;
        private readonly IRepository<BatchControlConfig, long> _batchControlConfigRepository;
        private readonly IRepository<BatchControlRecord, long> _batchControlRecordRepository;
        private readonly IRepository<ExportConfiguration, long> _exportConfigurationRepository;
        private readonly IRepository<SearchConfiguration, long> _searchConfigurationRepository;
        /// <summary>
        /// Queried without any tenant condition, unlike the other repositories used here.
        /// </summary>
        private readonly IRepository<HostSourceKind> _hostSourceKindRepository;
        /// <summary>
        /// Keyed by string; only workflows in the Approved state are offered for selection.
        /// </summary>
        private readonly IRepository<WorkflowDefinition, string> _workflowDefinitionRepository;

        /// <summary>
        /// All dependencies are injected and kept unchanged. The class holds no other state, so
        /// each call works only through the repositories, the unit of work and Hangfire.
        /// </summary>
        public LdiBatchApplicationService(
            UserManager userManager,
            IWebHostEnvironment hostingEnvironment,
            IBackgroundJobManager backgroundJobManager,
            ITempFileCacheManager tempFileCacheManager,
            TaskStatusService taskStatusService,
            EvaluationRepository evaluationRepository,
            IRepository<BatchControlConfig, long> batchControlConfigRepository,
            IRepository<BatchControlRecord, long> batchControlRecordRepository,
            IRepository<ExportConfiguration, long> exportConfigurationRepository,
            IRepository<SearchConfiguration, long> searchConfigurationRepository,
            IRepository<HostSourceKind> hostSourceKindRepository,
            IRepository<WorkflowDefinition, string> workflowDefinitionRepository)
        {
            _userManager = userManager;
            _hostingEnvironment = hostingEnvironment;
            _backgroundJobManager = backgroundJobManager;
            _tempFileCacheManager = tempFileCacheManager;
            _taskStatusService = taskStatusService;
            _evaluationRepository = evaluationRepository;
            _batchControlConfigRepository = batchControlConfigRepository;
            _batchControlRecordRepository = batchControlRecordRepository;
            _exportConfigurationRepository = exportConfigurationRepository;
            _searchConfigurationRepository = searchConfigurationRepository;
            _hostSourceKindRepository = hostSourceKindRepository;
            _workflowDefinitionRepository = workflowDefinitionRepository;
        }

        #region Batch Control Configs

        /// <summary>
        /// Creates a configuration when input.Id is null and updates it otherwise. In both cases
        /// the name is first checked for uniqueness within the tenant. The update path never
        /// touches SerializedScheduleConfiguration, so editing a configuration keeps its schedule,
        /// while a new one starts with no schedule.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Ldi.Tenant.Ui", "Ldi.Tenant.Ui.Config", RequireAllPermissions = true)]
        public async Task<BatchControlConfigDto> CreateOrUpdateBatchControlConfig(BatchControlConfigEditInput input)
        {
            int tenantId = this.GetCurrentTenantIdOrCrash();
            // The string enum converter stores enum values by name in the alert configuration
            // JSON. The same options are used for the schedule JSON elsewhere in this class.
            var serializeOptions = new JsonSerializerOptions();
            serializeOptions.Converters.Add(new JsonStringEnumConverter());
            // ---
            BatchControlConfig entity;
            // On update, the duplicate check excludes the entity's own id, so saving without
            // renaming passes. Any other configuration of the tenant with the same name is
            // rejected before anything is written.
            if (input.Id.HasValue)
            {
                // Verify that it is not a duplicate
                if (await _batchControlConfigRepository.FirstOrDefaultAsync(x => x.Name == input.Name && x.TenantId == tenantId && x.Id != input.Id) != null)
                {
                    throw new UserFriendlyException(L("Ldi.BatchControlConfig.Duplicated"));
                }
                // ---
                entity = await _batchControlConfigRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                // The lookup includes the tenant id, so an id that belongs to another tenant ends
                // here instead of being updated.
                if (entity == null)
                {
                    throw new UserFriendlyException(L("Ldi.BatchControlConfig.NotFound"));
                }

                entity.Name = input.Name;
                entity.SegmentName = input.SegmentName;
                entity.SearchConfigurationId = input.SearchConfigurationId;
                entity.SearchName = input.SearchName;
                entity.SearchDocument = input.SearchDocument;
                entity.SearchIdTributaria = input.SearchIdTributaria;
                entity.SearchModifiedPeopleOnly = input.SearchModifiedPeopleOnly;
                // A null alert configuration clears the stored JSON rather than keeping the
                // previous value.
                entity.SerializedSourceKindAlertConfiguration = input.SourceKindAlertConfiguration == null ? null : JsonSerializer.Serialize(input.SourceKindAlertConfiguration, serializeOptions);

                await _batchControlConfigRepository.UpdateAsync(entity);
            }
            else
            {
                // Verify that it is not a duplicate
                if (await _batchControlConfigRepository.FirstOrDefaultAsync(x => x.Name == input.Name && x.TenantId == tenantId) != null)
                {
                    // On create there is no own id to exclude, so any configuration of the tenant
                    // already using the name is rejected.
                    throw new UserFriendlyException(L("Ldi.BatchControlConfig.Duplicated"));
                }
                // ---
                entity = await _batchControlConfigRepository.InsertAsync(new BatchControlConfig
                {
                    TenantId = tenantId,
                    Name = input.Name,
                    SegmentName = input.SegmentName,
                    SearchConfigurationId = input.SearchConfigurationId,
                    SearchName = input.SearchName,
                    SearchDocument = input.SearchDocument,
                    SearchIdTributaria = input.SearchIdTributaria,
                    SearchModifiedPeopleOnly = input.SearchModifiedPeopleOnly,
                    SerializedSourceKindAlertConfiguration = input.SourceKindAlertConfiguration == null ? null : JsonSerializer.Serialize(input.SourceKindAlertConfiguration, serializeOptions),
                    SerializedScheduleConfiguration = null
                });
            }
            // Saving here lets the database assign the Id of a newly inserted entity before it is
            // mapped into the returned DTO.
            await CurrentUnitOfWork.SaveChangesAsync();
            // ---
            return ObjectMapper.Map<BatchControlConfigDto>(entity);
        }

        /// <summary>
        /// Removes the recurring job first, using the same name format as
        /// ScheduleBatchControlProcess, so a deleted configuration stops being launched. Because
        /// the entity has IsDeleted and deletion fields, the repository delete is a soft delete,
        /// which RecoverBatchControlConfig can undo.
        /// </summary>
        [HttpPost]
        public async Task DeleteBatchControlConfig(EntityDto input)
        {
            int tenantId = this.GetCurrentTenantIdOrCrash();
            BatchControlConfig entity = await _batchControlConfigRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (entity == null)
            {
                throw new UserFriendlyException(L("Ldi.BatchControlConfig.NotFound"));
            }
            // ---
            new RecurringJobManager().RemoveIfExists(string.Format("Ldi.BatchControlConfig:{0}@{1}", entity.Id, tenantId));
            // The schedule is cleared and saved before the delete, so a configuration restored
            // later has no stored schedule. That agrees with the recurring job removed just above.
            entity.SerializedScheduleConfiguration = null;
            await _batchControlConfigRepository.UpdateAsync(entity);
            await CurrentUnitOfWork.SaveChangesAsync();
            // A second save is needed because the previous save only persisted the cleared
            // schedule.
            await _batchControlConfigRepository.DeleteAsync(entity);
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// Returns the configuration with its search configuration, the newest execution record
        /// ordered by CreatedOnUtc, and a segment display name. LastControlExecution is null when
        /// the control has never run.
        /// </summary>
        [HttpGet]
        public async Task<BatchControlDetails> GetBatchControlConfigForDetails(EntityDto input)
        {
            int tenantId = this.GetCurrentTenantIdOrCrash();
            var bcc = await _batchControlConfigRepository.GetAll().Include(x => x.SearchConfiguration).FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (bcc == null)
            {
                throw new UserFriendlyException(L("Ldi.BatchControlConfig.NotFound"));
            }
            var lce = await _batchControlRecordRepository.GetAll().Where(x => x.ControlId == bcc.Id && x.TenantId == tenantId)
                .OrderByDescending(x => x.CreatedOnUtc).Take(1).FirstOrDefaultAsync();
            // The discoverer is created here rather than injected. When it finds no segment for
            // the stored name, the stored SegmentName itself is shown.
            var segmentDiscoverer = new SegmentDiscoverer();
            var segment = await segmentDiscoverer.FindAsync(tenantId, bcc.SegmentName);
            return new BatchControlDetails
            {
                Control = ObjectMapper.Map<BatchControlConfigDto>(bcc),
                SegmentDisplayName = segment != null ? segment.DisplayName : bcc.SegmentName,
                LastControlExecution = lce == null ? null : ObjectMapper.Map<BatchControlRecordDto>(lce)
            };
        }

        /// <summary>
        /// Builds the edit form. An Id of zero or less means a new configuration, so no entity is
        /// loaded and null is mapped into Configuration. The option lists are always filled: tenant
        /// search configurations by name, person segments, source kinds and approved workflows.
        /// </summary>
        [HttpGet]
        public async Task<BatchControlConfigEditDto> GetBatchControlConfigForEdit(EntityDto input)
        {
            int tenantId = this.GetCurrentTenantIdOrCrash();
            BatchControlConfig configuration = null;
            if (input.Id > 0)
            {
                configuration = await _batchControlConfigRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (configuration == null)
                {
                    throw new UserFriendlyException(L("Ldi.BatchControlConfig.NotFound"));
                }
            }
            // ---
            SearchConfiguration[] searchConfigurations = await _searchConfigurationRepository.GetAll().Where(x => x.TenantId == tenantId).OrderBy(x => x.Name).ToArrayAsync();
            var segmentDiscoverer = new SegmentDiscoverer();
            var allSegments = await segmentDiscoverer.GetSegmentsAsync(tenantId);
            // Only segments whose categories include "People.Person" are offered, sorted by
            // display name.
            var segments = allSegments.Where(x => x.Categories.Contains("People.Person")).OrderBy(x => x.DisplayName).ToArray();
            // Source kinds with these three codes are left out of the choices; all other kinds are
            // listed, ordered by Legend.
            var excludeKinds = new string[] { "JGJ", "JUD", "NOT" };
            HostSourceKind[] sourceKinds = await _hostSourceKindRepository.GetAll().Where(x => !excludeKinds.Any(ex => ex == x.Code)).OrderBy(x => x.Legend).ToArrayAsync();
            // Only workflows of this tenant in the Approved state can be attached to a batch
            // control.
            WorkflowDefinition[] workflows = await _workflowDefinitionRepository.GetAll().Where(x => x.TenantId == tenantId && x.State == DefinitionState.Approved).OrderBy(x => x.Name).ToArrayAsync();
            return new()
            {
                Configuration = ObjectMapper.Map<BatchControlConfigEditInput>(configuration),
                SearchConfigurations = ObjectMapper.Map<SearchConfigurationOption[]>(searchConfigurations),
                Segments = segments,
                SourceKinds = ObjectMapper.Map<HostSourceKindDto[]>(sourceKinds),
                Workflows = ObjectMapper.Map<WorkflowDefinitionDto[]>(workflows)
            };
        }

        /// <summary>
        /// Starts from defaults (inactive, daily at 00:00, offset 0, Monday to Friday, day 1 of the
        /// month), and a stored schedule overwrites every field. The state of the latest execution
        /// is then checked against Hangfire, and NextExecution is computed from the merged values.
        /// </summary>
        [HttpGet]
        public async Task<BatchControlConfigScheduleInput> GetBatchControlConfigForSchedule(EntityDto input)
        {
            int tenantId = this.GetCurrentTenantIdOrCrash();
            var entity = await _batchControlConfigRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (entity == null)
            {
                throw new UserFriendlyException(L("Ldi.BatchControlConfig.NotFound"));
            }
            BatchControlConfigScheduleInput result = new()
            {
                BatchControlConfigId = entity.Id,
                BatchControlConfigName = entity.Name,
                IsActive = false,
                ScheduleKind = ScheduleKind.Daily,
                Hour = 0,
                Minute = 0,
                TimeZoneOffset = 0,
                Monday = true,
                Tuesday = true,
                Wednesday = true,
                Thursday = true,
                Friday = true,
                DayOfMonth = 1
            };
            // Only a stored schedule replaces the defaults; a configuration never scheduled, or
            // one whose schedule was cleared by delete, keeps them.
            if (entity.SerializedScheduleConfiguration.IsPresent())
            {
                var serializeOptions = new JsonSerializerOptions();
                serializeOptions.Converters.Add(new JsonStringEnumConverter());
                // ---
                var schedule = JsonSerializer.Deserialize<BatchControlConfigSchedule>(entity.SerializedScheduleConfiguration, serializeOptions);
                result.IsActive = schedule.IsActive;
                result.ScheduleKind = schedule.ScheduleKind;
                result.Hour = schedule.Hour;
                result.Minute = schedule.Minute;
                result.TimeZoneOffset = schedule.TimeZoneOffset;
                result.Sunday = schedule.Sunday;
                result.Monday = schedule.Monday;
                result.Tuesday = schedule.Tuesday;
                result.Wednesday = schedule.Wednesday;
                result.Thursday = schedule.Thursday;
                result.Friday = schedule.Friday;
                result.Saturday = schedule.Saturday;
                result.DayOfMonth = schedule.DayOfMonth;
            }
            // Get last execution
            var lce = await _batchControlRecordRepository.GetAll().Where(x => x.ControlId == entity.Id)
                .OrderByDescending(x => x.Id).Take(1).FirstOrDefaultAsync();
            // The latest record is picked by highest Id here, whereas the details and list methods
            // order by CreatedOnUtc.
            if (lce != null)
            {
                result.State = lce.State;
                // A record still marked InProgress or Queued may belong to a job that has already
                // ended. The state returned becomes Aborted when the job history contains
                // Succeeded, Deleted or Failed, or when no job id or job details can be found.
                // Only the returned value changes; the stored record is left as it is.
                if (lce.State == ProcessState.InProgress || lce.State == ProcessState.Queued)
                {
                    // It's necessary to correct status
                    var jobId = _taskStatusService.GetJobId(tenantId, lce.ExecutionId);
                    if (jobId.IsPresent())
                    {
                        JobDetailsDto jobDetails = JobStorage.Current.GetMonitoringApi().JobDetails(jobId);
                        if (jobDetails != null && jobDetails.History != null)
                        {
                            if (jobDetails.History.Any(x => x.StateName == Hangfire.States.SucceededState.StateName)
                                || jobDetails.History.Any(x => x.StateName == Hangfire.States.DeletedState.StateName)
                                || jobDetails.History.Any(x => x.StateName == Hangfire.States.FailedState.StateName))
                            {
                                result.State = ProcessState.Aborted;
                            }
                        }
                        else
                        {
                            result.State = ProcessState.Aborted;
                        }
                    }
                    else
                    {
                        result.State = ProcessState.Aborted;
                    }
                }
            }
            else
            {
                // A control with no execution record at all is also reported as Aborted, with
                // LastExecution left null.
                result.State = ProcessState.Aborted;
            }
            result.LastExecution = lce?.CreatedOnUtc;
            // ---
            result.NextExecution = ComputeNextExecution(result);
            // ---
            return result;
        }

        /// <summary>
        /// Returns the next run time for a schedule from its hour, minute, offset and kind. The
        /// date part comes from DateTime.Today, and the result is compared with Clock.Now. It
        /// returns null when the schedule is inactive, when a weekly schedule has no day selected,
        /// or when the kind is not one of the three handled.
        /// </summary>
        static DateTime? ComputeNextExecution(BatchControlConfigScheduleInput input)
        {
            if (input.IsActive)
            {
                DateTime nextTime;
                // The offset is in minutes and is added to the local hour and minute to get UTC.
                // For example 09:15 with an offset of 180 gives 12:15. A negative result, such as
                // 00:30 with -60, is wrapped by one day, so it gives 23:30.
                TimeSpan time = new TimeSpan(input.Hour, input.Minute, 0).Add(new TimeSpan(0, input.TimeZoneOffset, 0));
                // Only time.Hours and time.Minutes are used below, so a sum past midnight keeps
                // just its hour within the day. For example, 23:30 with an offset of 120 gives
                // 25:30, which is used as 01:30.
                if (time < TimeSpan.Zero)
                {
                    time = time.Add(TimeSpan.FromDays(1));
                }
                switch (input.ScheduleKind)
                {
                    case ScheduleKind.Daily:
                        // For example, with the 12:15 result, if Clock.Now is already past 12:15
                        // today the run moves to 12:15 tomorrow; otherwise it stays today.
                        nextTime = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, time.Hours, time.Minutes, 0, DateTimeKind.Utc);
                        if (nextTime < Clock.Now)
                        {
                            nextTime = nextTime.AddDays(1);
                        }
                        return new(nextTime.Year, nextTime.Month, nextTime.Day, nextTime.Hour, nextTime.Minute, 0);
                    case ScheduleKind.Weekly:
                        // The array starts with Sunday to match DayOfWeek numbering, Sunday 0
                        // through Saturday 6, so days[(int)nextTime.DayOfWeek] is the flag for
                        // that date's weekday.
                        bool[] days = {
                            input.Sunday,
                            input.Monday,
                            input.Tuesday,
                            input.Wednesday,
                            input.Thursday,
                            input.Friday,
                            input.Saturday
                        };
                        nextTime = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, time.Hours, time.Minutes, 0, DateTimeKind.Utc);
                        if (nextTime < Clock.Now)
                        {
                            nextTime = nextTime.AddDays(1);
                        }
                        // The condition compares before incrementing, so the body runs eight
                        // times: the start day and the seven days after it. With only Monday
                        // selected and a Wednesday whose time has passed, the search starts on
                        // Thursday and stops four days later on Monday. If no day is selected, the
                        // loop ends and the break leads to null.
                        for (int i = 0; i++ <= 7;)
                        {
                            if (days[(int)nextTime.DayOfWeek])
                            {
                                return new(nextTime.Year, nextTime.Month, nextTime.Day, nextTime.Hour, nextTime.Minute, 0);
                            }
                            nextTime = nextTime.AddDays(1);
                        }
                        break;
                    case ScheduleKind.Monthly:
                        // A DayOfMonth of -1 means the last day of the month. The first of the
                        // month, plus one month, minus one day gives that day; in a non-leap
                        // February, 1 Feb becomes 1 Mar and then 28 Feb.
                        if (input.DayOfMonth == -1)
                        {
                            nextTime = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1).AddDays(-1);
                            nextTime = nextTime.Add(new TimeSpan(time.Hours, time.Minutes, 0));
                            if (nextTime < Clock.Now)
                            {
                                // The execution of this month has been missed, it must execute at the end of next month.
                                nextTime = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(2).AddDays(-1);
                                nextTime = nextTime.Add(new TimeSpan(time.Hours, time.Minutes, 0));
                            }
                        }
                        else
                        {
                            // A DayOfMonth past the end of the current month, such as 31 in a
                            // 30-day month, is limited to the last day of that month.
                            nextTime = new DateTime(DateTime.Today.Year, DateTime.Today.Month, Math.Min(input.DayOfMonth, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month)), time.Hours, time.Minutes, 0, DateTimeKind.Utc);
                            // For example, DayOfMonth 31 in April gives 30 April at the scheduled
                            // time.
                            if (nextTime < Clock.Now)
                            {
                                // The execution of this month has been missed, it must execute next month,
                                // on DayOfMonth limited to the last day of that month.
                                var following = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1, time.Hours, time.Minutes, 0, DateTimeKind.Utc).AddMonths(1);
                                // following is the first of the next month at the scheduled time,
                                // and DayOfMonth minus one days are added to it, limited to that
                                // month. In January with DayOfMonth 30, following is 1 February; a
                                // non-leap February has 28 days, so 27 days are added, giving 28
                                // February.
                                nextTime = following.AddDays(Math.Min(input.DayOfMonth, DateTime.DaysInMonth(following.Year, following.Month)) - 1);
                            }
                        }
                        // The result is rebuilt from its components, dropping the Utc kind set on
                        // nextTime.
                        return new(nextTime.Year, nextTime.Month, nextTime.Day, nextTime.Hour, nextTime.Minute, 0);
                }
            }
            return null;
        }

        /// <summary>
        /// The SoftDelete filter is turned off so that IsDeleted can be compared with
        /// ShowDeletedItems. A page therefore holds either only deleted or only live
        /// configurations, never both. The optional Filter matches a substring of Name.
        /// </summary>
        [HttpPost]
        public async Task<PagedResultDto<BatchControlConfigDto>> GetBatchControlConfigForUIList(BatchControlConfigListInput input)
        {
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                int tenantId = this.GetCurrentTenantIdOrCrash();
                var query = _batchControlConfigRepository.GetAll().Include(x => x.SearchConfiguration)
                    .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(!input.Filter.IsNullOrEmpty(), x => x.Name.Contains(input.Filter));
                int totalCount = await query.CountAsync();
                // Sorting is a text expression parsed by System.Linq.Dynamic.Core. The total was
                // counted on the unpaged query, so it covers all matching rows, not just this
                // page.
                var dataList = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();
                return new(totalCount, ObjectMapper.Map<List<BatchControlConfigDto>>(dataList));
            }
        }

        // ------------

        [HttpGet]
        public async Task<BatchControlExportConfiguration> GetBatchControlExportConfiguration(EntityDto input)
        {
            // Returns one export configuration of this tenant, accepted only if its type is
            // "Ldi.Batch.ExportConfigurationType"; other export types are reported as not found.
            int tenantId = this.GetCurrentTenantIdOrCrash();
            var exportConfiguration = await _exportConfigurationRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId && x.ExportConfigurationType == "Ldi.Batch.ExportConfigurationType");
            if (exportConfiguration == null)
            {
                throw new UserFriendlyException(L("Ldi.BatchControlExportConfiguration.NotFound"));
            }
            // The JSON is written with System.Text.Json in
            // CreateOrUpdateBatchControlExportConfiguration but read here with Newtonsoft.Json and
            // BatchExportConfigurationConverter.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<BatchControlExportConfiguration>(exportConfiguration.SerializedExportConfiguration, new BatchExportConfigurationConverter());
        }

        [HttpGet]
        public async Task<ListResultDto<ExportConfigurationDto>> GetBatchControlExportConfigurations()
        {
            int tenantId = this.GetCurrentTenantIdOrCrash();
            // Lists every batch export configuration of the tenant, ordered by name, without
            // paging.
            var dataList = await _exportConfigurationRepository.GetAll().Where(x => x.ExportConfigurationType == "Ldi.Batch.ExportConfigurationType" && x.TenantId == tenantId).OrderBy(x => x.Name).ToListAsync();
            return new(ObjectMapper.Map<List<ExportConfigurationDto>>(dataList));
        }

        [HttpPost]
        public async Task<BatchControlExportConfigurationEditInput> CreateOrUpdateBatchControlExportConfiguration(BatchControlExportConfigurationEditInput input)
        {
            int tenantId = this.GetCurrentTenantIdOrCrash();
            var serializeOptions = new JsonSerializerOptions();
            serializeOptions.Converters.Add(new JsonStringEnumConverter());
            // An Id greater than zero means update. Names must be unique within the tenant and
            // this export type, and on update the configuration's own id is excluded from that
            // check.
            if (input.Id > 0)
            {
                if (await _exportConfigurationRepository.FirstOrDefaultAsync(x => x.Id != input.Id && x.Name == input.Name && x.TenantId == tenantId && x.ExportConfigurationType == "Ldi.Batch.ExportConfigurationType") != null)
                {
                    throw new UserFriendlyException(L("Ldi.BatchControlExport.Ui.Msg.ConfigurationDuplicated"));
                }
                var existing = await _exportConfigurationRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId && x.ExportConfigurationType == "Ldi.Batch.ExportConfigurationType");
                if (existing == null)
                {
                    throw new UserFriendlyException(L("Ldi.BatchControlExportConfiguration.NotFound"));
                }
                existing.Name = input.Name;
                // The whole Configuration object is serialized again, replacing the stored JSON;
                // only Name and this JSON change on update.
                existing.SerializedExportConfiguration = JsonSerializer.Serialize(input.Configuration, serializeOptions);
                await _exportConfigurationRepository.UpdateAsync(existing);
            }
            else
            {
                if (await _exportConfigurationRepository.FirstOrDefaultAsync(x => x.Name == input.Name && x.TenantId == tenantId && x.ExportConfigurationType == "Ldi.Batch.ExportConfigurationType") != null)
                {
                    throw new UserFriendlyException(L("Ldi.BatchControlExport.Ui.Msg.ConfigurationDuplicated"));
                }
                // The new id is written back into input, so the returned object carries it; the
                // type is always set to the batch export type.
                input.Id = await _exportConfigurationRepository.InsertAndGetIdAsync(new()
                {
                    Name = input.Name,
                    TenantId = tenantId,
                    ExportConfigurationType = "Ldi.Batch.ExportConfigurationType",
                    SerializedExportConfiguration = JsonSerializer.Serialize(input.Configuration, serializeOptions)
                });
            }
            await CurrentUnitOfWork.SaveChangesAsync();
            // ---
            return input;
        }

        // ------------

        [HttpGet]
        public async Task<FileDto> GetBatchControlReport(long controlId, long batchControlRecordId)
        {
            // Builds a PDF about one control and stores its bytes in the temp file cache,
            // returning only the FileDto whose token is used to fetch them. If the record id does
            // not belong to this control and tenant, the report is built with no last execution.
            // The evaluation counts are requested by control id, not by the record id.
            int tenantId = this.GetCurrentTenantIdOrCrash();
            var control = await _batchControlConfigRepository.GetAll().Include(x => x.SearchConfiguration).FirstOrDefaultAsync(x => x.Id == controlId && x.TenantId == tenantId);
            if (control == null)
            {
                throw new UserFriendlyException(L("Ldi.BatchControlConfig.NotFound"));
            }
            var lce = await _batchControlRecordRepository.FirstOrDefaultAsync(x => x.Id == batchControlRecordId && x.ControlId == controlId && x.TenantId == tenantId);
            var segmentDiscoverer = new SegmentDiscoverer();
            var segment = await segmentDiscoverer.FindAsync(tenantId, control.SegmentName);
            // GetUserOrNull is used so that a missing creator or launching user only leaves the
            // name null instead of failing the report.
            var creationUser = control.CreatorUserId.HasValue ? _userManager.GetUserOrNull(new UserIdentifier(tenantId, control.CreatorUserId.Value)) : null;
            var creationUserName = creationUser != null ? $"{creationUser.Name} {creationUser.Surname}" : null;
            var lastUser = lce != null && lce.CreatedBy.HasValue ? _userManager.GetUserOrNull(new UserIdentifier(tenantId, lce.CreatedBy.Value)) : null;
            var lastUserName = lastUser != null ? $"{lastUser.Name} {lastUser.Surname}" : null;
            var reportModel = new BatchReportModel(ObjectMapper.Map<BatchControlConfigDto>(control))
            {
                LastExecution = lce == null ? null : ObjectMapper.Map<BatchControlRecordDto>(lce),
                SegmentDisplayName = segment == null ? control.SegmentName : segment.DisplayName,
                CreatorUserName = creationUserName,
                LastRunUserName = lastUserName
            };
            // Five counts are gathered: three by evaluation result (negative, positive, not
            // evaluated) and two by system result (posible, positive).
            reportModel.EvaluatedNegatives = await _evaluationRepository.CountEvaluationsForBatchControlWithEvaluationResultAsync(tenantId, control.Id, EvaluationResultType.EvaluatedNegative);
            reportModel.EvaluatedPositives = await _evaluationRepository.CountEvaluationsForBatchControlWithEvaluationResultAsync(tenantId, control.Id, EvaluationResultType.EvaluatedPositive);
            reportModel.NotEvaluated = await _evaluationRepository.CountEvaluationsForBatchControlWithEvaluationResultAsync(tenantId, control.Id, EvaluationResultType.NotEvaluated);
            reportModel.Posibles = await _evaluationRepository.CountEvaluationsForBatchControlWithSystemResultAsync(tenantId, control.Id, MatchResult.Posible);
            reportModel.PositivesSystemResult = await _evaluationRepository.CountEvaluationsForBatchControlWithSystemResultAsync(tenantId, control.Id, MatchResult.Positive);
            // The image is read from Common/Images under the web root and passed to
            // BatchReportService together with the localization manager.
            var pathToImage = Path.Combine(_hostingEnvironment.WebRootPath, "Common", "Images", "peltafen-group.jpg");
            var service = new BatchReportService(LocalizationManager, pathToImage);
            var fileDto = new FileDto(L("Ldi.BatchControlReport.Title") + ".pdf", "application/pdf");
            _tempFileCacheManager.SetFile(fileDto.FileToken, service.BuildBatchControlReport(reportModel));
            return fileDto;
        }

        /// <summary>
        /// Runs outside any transaction at read-uncommitted isolation. Reads therefore do not wait
        /// on rows being written, for example by a running evaluation, but may see rows that are
        /// not yet committed.
        /// </summary>
        [HttpPost]
        [UnitOfWork(TransactionScopeOption.Suppress, IsolationLevel.ReadUncommitted)]
        public async Task<PagedResultDto<PersonControlRecordDto>> GetPeopleEvaluatedByControlForUIList(PersonControlRecordListInput input)
        {
            // The DbContext is used directly to reach PersonControlRecords, read with AsNoTracking
            // and with the last evaluation of each record loaded.
            var ctx = CurrentUnitOfWork.GetDbContext<ComplianceDbContext>();
            int tenantId = this.GetCurrentTenantIdOrCrash();
            // SystemResult is matched by exact, case-sensitive text. Any other value, including
            // null, leaves Unknown, which applies no system result filter.
            var systemResult = MatchResult.Unknown;
            if ("Posible".Equals(input.SystemResult))
            {
                systemResult = MatchResult.Posible;
            }
            else if ("Positive".Equals(input.SystemResult))
            {
                systemResult = MatchResult.Positive;
            }
            else if ("Negative".Equals(input.SystemResult))
            {
                systemResult = MatchResult.Negative;
            }
            // TryParse fails on null, empty or unknown names and then no evaluation result filter
            // is applied; a numeric string such as "1" also parses to the enum value with that
            // number.
            var ok = Enum.TryParse<EvaluationResultType>(input.EvaluationResult, out var evalResult);
            // The text Filter matches a substring of the searched name, document or tax id of the
            // last evaluation.
            var query = ctx.PersonControlRecords.AsNoTracking().Include(x => x.LastEvaluation)
                .Where(x => x.ControlId == input.ControlId && x.TenantId == tenantId)
                .WhereIf(ok, x => x.LastEvaluation.EvaluationResult == evalResult)
                .WhereIf(systemResult != MatchResult.Unknown, x => x.LastEvaluation.SystemResult == systemResult)
                .WhereIf(!input.Filter.IsNullOrEmpty(), x => x.LastEvaluation.SearchedName.Contains(input.Filter) || x.LastEvaluation.SearchedDocument.Contains(input.Filter) || x.LastEvaluation.SearchedIdTributaria.Contains(input.Filter));
            int totalCount = await query.CountAsync();
            var dataList = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();
            return new(totalCount, ObjectMapper.Map<List<PersonControlRecordDto>>(dataList));
        }

        [HttpPost]
        public async Task<PagedResultDto<BatchControlRecordDto>> GetBatchControlRecordsForUIList(BatchControlRecordListInput input)
        {
            int tenantId = this.GetCurrentTenantIdOrCrash();
            // Execution records of one control are always newest first by CreatedOnUtc; this
            // method offers no client-chosen sorting.
            var query = _batchControlRecordRepository.GetAll().AsNoTracking().Include(p => p.Control)
                .Where(x => x.ControlId == input.ControlId && x.TenantId == tenantId)
                .OrderByDescending(p => p.CreatedOnUtc);
            int totalCount = await query.CountAsync();
            var dataList = await query
                .PageBy(input)
                .ToListAsync();
            return new(totalCount, ObjectMapper.Map<List<BatchControlRecordDto>>(dataList));
        }

        [HttpPost]
        [AbpAuthorize("Ldi.Tenant.Ui", "Ldi.Tenant.Ui.Config", RequireAllPermissions = true)]
        public async Task LaunchBatchControlProcess(EntityDto input)
        {
            // Requires a signed-in user, since UserId.Value is read. The order matters: the
            // execution entry is created first, the job is queued with the configuration id passed
            // as a string argument, and only then is the job id recorded against that execution.
            int tenantId = this.GetCurrentTenantIdOrCrash();
            var config = await _batchControlConfigRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (config == null)
            {
                throw new UserFriendlyException(L("Ldi.BatchControlConfig.NotFound"));
            }
            // The true argument and the friendly name carrying the configuration name are passed
            // to the task status service; the returned execution id links this launch to the job.
            var executionId = await _taskStatusService.CreateExecutionAsync(tenantId, AbpSession.UserId.Value, "LdiBatchEvaluation", L("Ldi.BatchEvaluationTask.TaskStatusFriendlyName", config.Name), true);
            // ---
            var delaySpan = TimeSpan.FromSeconds(5);
            var evalId = await _backgroundJobManager.EnqueueAsync<BatchEvaluationAsyncBackgroundJob, JobArgs>(new() { 
                    ExecutionId = executionId, 
                    TenantId = tenantId,
                    User = AbpSession.ToUserIdentifier(),
                    Args = new JobArgCollection
                    {
                        new JobArg { Name = "BatchControlConfig", Value = Convert.ToString(config.Id) }
                    }
                }, BackgroundJobPriority.Normal, delaySpan);
            // ---
            await _taskStatusService.SetExecutionEnqueuedAsync(tenantId, executionId, evalId);
        }

        [HttpPost]
        public async Task LaunchBatchExportProcess(BatchControlExportLaunchInput input)
        {
            // The execution record must belong to this tenant. An export configuration id of zero
            // or less means none, and 0 is passed to the job; a positive id must match an export
            // configuration of this tenant. No task status entry and no delay are used here.
            int tenantId = this.GetCurrentTenantIdOrCrash();
            var execution = await _batchControlRecordRepository.FirstOrDefaultAsync(x => x.Id == input.BatchControlRecordId && x.TenantId == tenantId);
            if (execution == null)
            {
                throw new UserFriendlyException(L("Ldi.BatchControlRecord.NotFound"));
            }
            ExportConfiguration expCfg = null;
            if (input.BatchControlExportConfigurationId > 0)
            {
                expCfg = await _exportConfigurationRepository.FirstOrDefaultAsync(x => x.Id == input.BatchControlExportConfigurationId && x.TenantId == tenantId);
                if (expCfg == null)
                {
                    throw new UserFriendlyException(L("Ldi.BatchControlExportConfiguration.NotFound"));
                }
            }
            // ---
            await _backgroundJobManager.EnqueueAsync<BatchExporterAsyncBackgroundJob, BatchExporterArgs>(new() {
                TenantId = tenantId,
                User = AbpSession.ToUserIdentifier(),
                BatchControlRecordId = execution.Id,
                ExportConfigurationId = expCfg == null ? 0L : expCfg.Id
            }, BackgroundJobPriority.Normal);
        }

        [HttpPost]
        public async Task RecoverBatchControlConfig(EntityDto input)
        {
            int tenantId = this.GetCurrentTenantIdOrCrash();
            // The SoftDelete filter is turned off so that deleted configurations can be found.
            // Clearing the three deletion fields restores the entity, but its schedule stays empty
            // because delete cleared it and removed the recurring job.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var bcc = await _batchControlConfigRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (bcc == null)
                {
                    throw new UserFriendlyException(L("Ldi.BatchControlConfig.NotFound"));
                }
                bcc.IsDeleted = false;
                bcc.DeletionTime = null;
                bcc.DeleterUserId = null;
                await _batchControlConfigRepository.UpdateAsync(bcc);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

        [HttpPost]
        [AbpAuthorize("Ldi.Tenant.Ui", "Ldi.Tenant.Ui.Config", RequireAllPermissions = true)]
        public async Task ScheduleBatchControlProcess(BatchControlConfigScheduleInput input)
        {
            // Writes the schedule JSON and saves it before touching Hangfire, then adds, updates
            // or removes the recurring job. The job name uses the same format as
            // DeleteBatchControlConfig.
            int tenantId = this.GetCurrentTenantIdOrCrash();
            // The id of the user who saves the schedule is baked into the recurring job, so each
            // scheduled run is launched on that user's behalf.
            var userId = AbpSession.ToUserIdentifier().UserId;
            var config = await _batchControlConfigRepository.FirstOrDefaultAsync(x => x.Id == input.BatchControlConfigId && x.TenantId == tenantId);
            if (config == null)
            {
                throw new UserFriendlyException(L("Ldi.BatchControlConfig.NotFound"));
            }
            var schedule = new BatchControlConfigSchedule
            {
                IsActive = input.IsActive,
                ScheduleKind = input.ScheduleKind,
                Hour = input.Hour,
                Minute = input.Minute,
                Sunday = input.Sunday,
                Monday = input.Monday,
                Tuesday = input.Tuesday,
                Wednesday = input.Wednesday,
                Thursday = input.Thursday,
                Friday = input.Friday,
                Saturday = input.Saturday,
                DayOfMonth = input.DayOfMonth,
                TimeZoneOffset = input.TimeZoneOffset
            };
            var serializeOptions = new JsonSerializerOptions();
            serializeOptions.Converters.Add(new JsonStringEnumConverter());
            // TimeZoneOffset is stored alongside the hour and minute so that
            // GetBatchControlConfigForSchedule and ComputeNextExecution can read it back.
            config.SerializedScheduleConfiguration = JsonSerializer.Serialize(schedule, serializeOptions);
            await _batchControlConfigRepository.UpdateAsync(config);
            await CurrentUnitOfWork.SaveChangesAsync();
            // ---
            var recurrentName = string.Format("Ldi.BatchControlConfig:{0}@{1}", config.Id, tenantId);
            var manager = new RecurringJobManager();
            // An inactive schedule keeps its JSON, so the edit form still shows the saved values,
            // but its recurring job is removed and no next execution is computed.
            if (schedule.IsActive)
            {
                // Hangfire evaluates the expression's arguments now and stores tenantId, userId
                // and config.Id with the recurring job. The cron text comes from the schedule's
                // ToCronExpression.
                manager.AddOrUpdate<BatchEvaluationJobLauncher>(recurrentName, launcher => launcher.LaunchBatchControlProcessIfNotRunning(tenantId, userId, config.Id), schedule.ToCronExpression());
            }
            else
            {
                manager.RemoveIfExists(recurrentName);
            }
        }
        #endregion
    }
}
