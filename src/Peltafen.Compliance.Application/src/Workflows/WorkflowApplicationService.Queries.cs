/*
 * Read-only endpoints behind the workflow inbox and job screens. Each one resolves the tenant,
 * loads the organization unit, job or instance by id, and throws a localized not-found error when
 * that record is missing or belongs to another tenant. Inbox lists and counts read the
 * InboxViewDto set, filtered by the session user and by a state string such as "Active", "Opened"
 * or "Closed". Navigation and target lookups read a job's step from the JSON definition stored on
 * its workflow instance. Leader checks use OrganizationUnitDetails.Leader_UserId and member checks
 * use UserOrganizationUnits; when these checks fail, the filter and closed-job lists come back
 * empty instead of throwing.
 */
using Abp;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.EntityFrameworkCore;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.Organizations;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Authorization.Roles;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.OrganizationUnitEx;
using Peltafen.Compliance.Organizations.Dto;
using Peltafen.Compliance.Users;
using Peltafen.Compliance.Users.Dto;
using Peltafen.Compliance.Workflows.Inbox;
using Z.EntityFramework.Plus;
using Role = Peltafen.Compliance.Authorization.Roles.Role;
using UserManager = Peltafen.Compliance.Authorization.Users.UserManager;

namespace Peltafen.Compliance.Workflows
{
    public partial class WorkflowApplicationService : ComplianceAppServiceBase, IWorkflowApplicationService
    {
        #region Index (leaders methods)

        [HttpGet]
        public async Task<List<NameValue>> GetAvailableEventTypesForFilteringLeaderInbox(long organizationUnitId)
        {
            var cntx = await _dbContextProvider.GetDbContextAsync();
            var userId = AbpSession.UserId.Value;
            var tenantId = GetCurrentTenantIdOrCrash();

            // The unit is fetched by id alone and its TenantId is compared afterwards, so a unit
            // of another tenant gives the same error as an id that does not exist.
            var ou = await cntx.OrganizationUnits.AsNoTracking().FirstOrDefaultAsync(x => x.Id == organizationUnitId);
            if (ou == null || ou.TenantId != tenantId)
                throw new UserFriendlyException(L("Workflows.OrganizationUnit.NotFound"));

            // Only a leader of this unit gets the event types. Anyone else gets an empty list, not
            // an error.
            if (await cntx.OrganizationUnitDetails.AsNoTracking().AnyAsync(x => x.OrganizationUnitId == ou.Id && x.Leader_UserId == userId))
                return await _workflowInstanceRepository.GetAvailableEventTypesForFilteringLeaderInboxAsync(organizationUnitId);

            return new List<NameValue>(0);
        }

        [HttpGet]
        public async Task<List<NameValue>> GetAvailableEventTypesForFilteringUserInbox(long organizationUnitId)
        {
            var cntx = await _dbContextProvider.GetDbContextAsync();
            var userId = AbpSession.UserId.Value;
            var tenantId = GetCurrentTenantIdOrCrash();

            var ou = await cntx.OrganizationUnits.AsNoTracking().FirstOrDefaultAsync(x => x.Id == organizationUnitId);
            if (ou == null || ou.TenantId != tenantId)
                throw new UserFriendlyException(L("Workflows.OrganizationUnit.NotFound"));

            // Here membership decides, not leadership, and only rows with IsDeleted false count.
            // The repository call also receives the user id, while the leader variant passes only
            // the unit.
            if (await cntx.UserOrganizationUnits.AnyAsync(x => x.OrganizationUnitId == ou.Id && x.UserId == userId && x.IsDeleted == false))
                return await _workflowInstanceRepository.GetAvailableEventTypesForFilteringUserInboxAsync(organizationUnitId, userId);

            return new List<NameValue>(0);
        }

        [AbpAuthorize("WorkflowsModule.Manage")]
        [HttpGet]
        public async Task<OrganizationUnitDto[]> GetAvailableOrganizationUnits(string id)
        {
            var cntx = await _dbContextProvider.GetDbContextAsync();
            var tenantId = GetCurrentTenantIdOrCrash();

            // The job is matched by id and tenant inside the query. Its AssignedOU is loaded
            // because targets without their own unit fall back to it.
            var job = await cntx.Jobs.AsNoTracking()
                .Include(x => x.AssignedOU)
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);
            if (job == null)
                throw new UserFriendlyException(L("Workflows.Job.NotFound"));

            var instance = await cntx.WorkflowInstances.AsNoTracking().FirstOrDefaultAsync(x => x.Id == job.InstanceId);
            // The step comes from the definition snapshot serialized on the instance, so later
            // edits to the live definition do not change which choices this job offers.
            var instanceDefinition = instance.SerializedDefinition.DeserializeFromJson<WorkflowDefinitionInfo>();
            var stepeDefinition = instanceDefinition.Steps.FirstOrDefault(x => x.Id == job.StepId);

            var resultOUs = new List<OrganizationUnitDto>(10);
            foreach (var stepChoice in stepeDefinition.Choices)
            {
                foreach (var choiceTarget in stepChoice.Targets)
                {
                    if (choiceTarget.TargetOUId.HasValue)
                    {
                        // Units are deduplicated by Id as they are added. Example: targets with OU
                        // 5, no OU, and OU 5 again, on a job assigned to OU 3, give [5, 3].
                        if (!resultOUs.Any(x => x.Id == choiceTarget.TargetOUId.Value))
                            resultOUs.Add(ObjectMapper.Map<OrganizationUnitDto>(choiceTarget.TargetOU));
                    }
                    else
                    {
                        // A target with no TargetOUId stands for the job's own assigned unit.
                        if (!resultOUs.Any(x => x.Id == job.AssignedOUId))
                            resultOUs.Add(ObjectMapper.Map<OrganizationUnitDto>(job.AssignedOU));
                    }
                }
            }

            return resultOUs.ToArray();
        }

        [HttpGet]
        public async Task<ChoiceTargetOUUsers> GetChoiceTargetOUUsers(string choiceTargetId, long organizationUnitId)
        {
            var cntx = await _dbContextProvider.GetDbContextAsync();
            var tenantId = GetCurrentTenantIdOrCrash();
            var resultResponse = new ChoiceTargetOUUsers();

            var ou = await cntx.OrganizationUnits.AsNoTracking().FirstOrDefaultAsync(x => x.Id == organizationUnitId);
            if (ou == null || ou.TenantId != tenantId)
                throw new UserFriendlyException(L("Workflows.OrganizationUnit.NotFound"));

            // Only active users who are not globally disabled are kept. This stays an IQueryable,
            // so it becomes a subquery of the next statement rather than a separate round trip.
            var ouUsersIds = from x in cntx.UserOrganizationUnits.AsNoTracking()
                             join user in cntx.Users on x.UserId equals user.Id
                             where x.OrganizationUnitId == ou.Id && user.IsGloballyDisabled == false
                                && user.IsActive == true
                             select x.UserId;
            // Users are ordered by name, then surname, and projected to Id, Name and Surname only,
            // so the other UserDto fields keep their defaults. Only OUUsers is filled on the
            // response.
            resultResponse.OUUsers = ObjectMapper.Map<UserDto[]>(await cntx.Users.AsNoTracking().Where(x => ouUsersIds.Contains(x.Id))
                .OrderBy(x => x.Name).ThenBy(x => x.Surname).Select(x => new UserDto { Id = x.Id, Name = x.Name, Surname = x.Surname }).ToArrayAsync());

            return resultResponse;
        }

        [HttpPost]
        public async Task<InboxViewDto[]> GetClosedJobs(ClosedJobListInput input)
        {
            var cntx = await _dbContextProvider.GetDbContextAsync();
            var tenantId = GetCurrentTenantIdOrCrash();

            var ou = await _organizationUnitRepository.FirstOrDefaultAsync(x => x.Id == input.OrganizationUnitId);
            if (ou == null || ou.TenantId != tenantId)
                throw new UserFriendlyException(L("Workflows.OrganizationUnit.NotFound"));

            // Only the unit's members and its leader see its closed jobs.
            var userId = AbpSession.UserId.Value;
            // A caller who is neither a member nor the leader gets an empty array, which looks the
            // same as a unit with no closed jobs.
            if (!await cntx.UserOrganizationUnits.AnyAsync(x => x.OrganizationUnitId == ou.Id && x.UserId == userId && x.IsDeleted == false)
                && !await cntx.OrganizationUnitDetails.AsNoTracking().AnyAsync(x => x.OrganizationUnitId == ou.Id && x.Leader_UserId == userId))
                return new InboxViewDto[0];

            // DateTime.Today is the server's local midnight. Example: DaysWindow 30 keeps jobs
            // treated on or after midnight 30 days before today; DaysWindow 0 keeps only jobs
            // treated since today's midnight.
            var treatedUntil = DateTime.Today.AddDays(input.DaysWindow * -1);

            // TagWith writes this text into the generated SQL as a comment. The result is not
            // paged and is ordered newest treated first.
            return await cntx.Set<InboxViewDto>().TagWith("Hint: OPTION (RECOMPILE)").AsNoTracking()
                .Where(x => x.AssignedOUId == ou.Id && x.TreatedOnUtc != null && x.TreatedOnUtc >= treatedUntil
                    && x.State == "Closed")
                .OrderByDescending(x => x.TreatedOnUtc)
                .ToArrayAsync();
        }

        [HttpGet]
        public async Task<JobNavigation> GetJobNavigation(string jobId)
        {
            var cntx = await _dbContextProvider.GetDbContextAsync();
            var tenantId = GetCurrentTenantIdOrCrash();

            var job = await cntx.Jobs.AsNoTracking().FirstOrDefaultAsync(x => x.Id == jobId);
            if (job == null || job.TenantId != tenantId)
                throw new UserFriendlyException(L("Workflows.Job.NotFound"));

            // When PrevJobId is absent there is no job to return to, so CanBeReturned ends up
            // false.
            var prevJob = job.PrevJobId.IsPresent() ? await cntx.Jobs.AsNoTracking().FirstOrDefaultAsync(x => x.Id == job.PrevJobId) : null;
            // As in GetAvailableOrganizationUnits, the step is read from the JSON definition saved
            // on the instance.
            var instance = await cntx.WorkflowInstances.FirstOrDefaultAsync(x => x.Id == job.InstanceId);
            var instanceDefinition = instance.SerializedDefinition.DeserializeFromJson<WorkflowDefinitionInfo>();
            var stepDefinition = instanceDefinition.Steps.FirstOrDefault(x => x.Id == job.StepId);

            // Returning needs a previous job that was never postponed. The latest allowed postpone
            // date is the event expiration date kept on the instance.
            var result = new JobNavigation()
            {
                JobId = job.Id,
                CanBePosponed = stepDefinition.CanBePosponed,
                CanBeReturned = prevJob != null && !prevJob.PosponedTo.HasValue,
                MaxPosponeDate = instance.EventExpirationDate
            };

            // Every choice is copied as it is. Target steps are collected once each by Id, even
            // when several choices point to the same step.
            foreach (var stepChoice in stepDefinition.Choices)
            {
                result.Choices.Add(stepChoice);
                foreach (var choiceTarget in stepChoice.Targets)
                {
                    var targetStepDefinition = instanceDefinition.Steps.FirstOrDefault(x => x.Id == choiceTarget.TargetStepId);
                    if (!result.TargetSteps.Any(x => x.Id == targetStepDefinition.Id))
                        result.TargetSteps.Add(targetStepDefinition);
                }
            }
            return result;
        }

        [HttpGet]
        public async Task<InboxViewModel> GetInbox()
        {
            var cntx = await _dbContextProvider.GetDbContextAsync();
            var userId = AbpSession.UserId.Value;

            // Four count queries run one after another. Overdues covers active jobs past their
            // scheduled end plus every closed job, but leaves out urgent, High and VeryHigh jobs,
            // which are counted under urgents instead. My-opens is counted by creator rather than
            // by RegardTo.
            return new InboxViewModel()
            {
                SummaryOverduesCount = await cntx.Set<InboxViewDto>().TagWith("Hint: OPTION (RECOMPILE)").AsNoTracking()
                    .CountAsync(x => x.RegardTo == userId
                        && ((x.State == "Active" && x.ScheduleEndDateUtc < DateTime.UtcNow) || x.State == "Closed")
                     && x.IsUrgent == false && x.Priority != Priority.VeryHigh.Value && x.Priority != Priority.High.Value),
                SummaryUrgentsCount = await cntx.Set<InboxViewDto>().TagWith("Hint: OPTION (RECOMPILE)").AsNoTracking()
                    .CountAsync(x => x.RegardTo == userId && (x.IsUrgent || x.Priority == Priority.VeryHigh.Value || x.Priority == Priority.High.Value) && x.State == "Active"),
                SummaryAllsCount = await cntx.Set<InboxViewDto>().TagWith("Hint: OPTION (RECOMPILE)").AsNoTracking()
                    .CountAsync(x => x.RegardTo == userId && x.State == "Active"),
                SummaryMyOpensCount = await cntx.Set<InboxViewDto>().TagWith("Hint: OPTION (RECOMPILE)").AsNoTracking()
                    .CountAsync(x => x.CreatedBy == userId && x.State == "Opened"),
            };
        }

        [HttpPost]
        public async Task<PagedResultDto<InboxViewDto>> GetInboxForUser(GetInboxInput input)
        {
            var cntx = await _dbContextProvider.GetDbContextAsync();
            var userId = AbpSession.UserId.Value;
            var tenantId = GetCurrentTenantIdOrCrash();

            var ou = await cntx.OrganizationUnits.AsNoTracking().FirstOrDefaultAsync(x => x.Id == input.OrganizationUnitId);
            if (ou == null || ou.TenantId != tenantId)
                throw new UserFriendlyException(L("Workflows.OrganizationUnit.NotFound"));

            var query = cntx.Set<InboxViewDto>().TagWith("Hint: OPTION (RECOMPILE)").AsNoTracking()
                .Where(x => x.RegardTo == userId);

            // Each ShowType narrows the same per-user query with the condition GetInbox uses for
            // its counts. An unknown value falls back to Active only, which matches
            // SummaryAllsCount.
            switch (input.ShowType)
            {
                case InboxViewModel.ShowType_Overdues:
                    query = query.Where(x => ((x.State == "Active" && x.ScheduleEndDateUtc < DateTime.UtcNow) || x.State == "Closed")
                        && x.IsUrgent == false && x.Priority != Priority.VeryHigh.Value && x.Priority != Priority.High.Value);
                    break;
                case InboxViewModel.ShowType_Urgents:
                    query = query.Where(x => (x.IsUrgent || x.Priority == Priority.VeryHigh.Value || x.Priority == Priority.High.Value) && x.State == "Active");
                    break;
                case InboxViewModel.ShowType_Opens:
                    query = query.Where(x => x.State == "Opened");
                    break;
                case InboxViewModel.ShowType_MyOpens:
                    query = query.Where(x => x.CreatedBy == userId && x.State == "Opened");
                    break;
                default:
                    query = query.Where(x => x.State == "Active");
                    break;
            }

            if (input.EventTypeFilter.HasValue)
                query = query.Where(x => x.EventTypeId == input.EventTypeFilter);

            if (input.EventNumberFilter.IsPresent())
            {
                // The filter must hold an integer: int.Parse throws FormatException on other text
                // and OverflowException for values beyond the int range.
                var number = int.Parse(input.EventNumberFilter);
                query = query.Where(x => x.EventTypeNumeration == number);
            }

            // The total is counted before paging, so it covers every match. The page is cut after
            // ordering by creation time, newest first.
            var totalCount = await query.CountAsync();
            var items = await query.OrderByDescending(x => x.CreatedOnUtc)
                .PageBy(input)
                .ToArrayAsync();

            return new PagedResultDto<InboxViewDto>(totalCount, items);
        }

        [HttpGet]
        public async Task<StepInfo> GetJobStepInfo(string jobId)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var job = await _jobRepository.FirstOrDefaultAsync(x => x.Id == jobId && x.TenantId == tenantId);
            if (job == null)
                throw new UserFriendlyException(L("Workflows.Job.NotFound"));

            // The step is read through the workflow service's loader for the instance, not
            // deserialized here as GetJobNavigation does.
            var definition = await _workflowService.LoadWorkflowDefinitionForInstanceAsync(tenantId, job.InstanceId);
            var step = definition.Steps.FirstOrDefault(x => x.Id == job.StepId);
            if (step == null)
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.StepNotFound"));
            return step;
        }

        [HttpGet]
        public async Task<OrganizationUnitUserListDto[]> GetOrganizationUnitUserList(long organizationUnitId)
        {
            var cntx = await _dbContextProvider.GetDbContextAsync();
            var tenantId = GetCurrentTenantIdOrCrash();

            var ou = await cntx.OrganizationUnits.AsNoTracking().FirstOrDefaultAsync(x => x.Id == organizationUnitId);
            if (ou == null || ou.TenantId != tenantId)
                throw new UserFriendlyException(L("Workflows.OrganizationUnit.NotFound"));


            // Membership rows are taken with no active or disabled filter, so inactive and
            // globally disabled users are listed too. The sort is by name, then surname.
            var ouUsersIds = from x in cntx.UserOrganizationUnits.AsNoTracking()
                             where x.OrganizationUnitId == ou.Id
                                 select x.UserId;
            var users = await cntx.Users.Where(x => ouUsersIds.Contains(x.Id))
                .OrderBy(x => x.Name).ThenBy(x => x.Surname).ToArrayAsync();
            return ObjectMapper.Map<OrganizationUnitUserListDto[]>(users);
        }

        [AbpAuthorize("WorkflowsModule.Manage")]
        [HttpGet]
        public async Task<StepDto> GetStepForEdit(string id)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // Id and tenant are matched in one query, so a step of another tenant reads as not
            // found.
            var step = await _stepRepository.FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);
            if (step == null)
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.StepNotFound"));

            return ObjectMapper.Map<StepDto>(step);
        }

        [HttpGet]
        public async Task<WorkflowFileDto> GetWorkflowFile(string id)
        {
            var cntx = await _dbContextProvider.GetDbContextAsync();
            var tenantId = GetCurrentTenantIdOrCrash();

            // The creator and the closer of the instance are loaded so the mapped DTO can show
            // their names.
            var instance = await cntx.WorkflowInstances.AsNoTracking()
                .Include(x => x.CreatedByUser)
                .Include(x => x.ClosedByUser)
                .FirstOrDefaultAsync(x => x.Id == id);
            if (instance == null || instance.TenantId != tenantId)
                throw new UserFriendlyException(L("Workflows.WorkflowInstance.NotFound"));

            var instanceDto = ObjectMapper.Map<WorkflowInstanceDto>(instance);
            // Jobs come newest first, with their unit and all related users loaded for the
            // mapping.
            var jobsDto = ObjectMapper.Map<JobDto[]>(await cntx.Jobs.AsNoTracking()
                .Include(x => x.AssignedOU)
                .Include(x => x.AssignedUser)
                .Include(x => x.AssigneeUser)
                .Include(x => x.CreatedByUser)
                .Include(x => x.TreatedByUser)
                .Where(x => x.InstanceId == instance.Id)
                .OrderByDescending(x => x.CreatedOnUtc)
                .ToListAsync());

            return new WorkflowFileDto()
            {
                Instance = instanceDto,
                Jobs = jobsDto
            };
        }

        #endregion
    }
}
