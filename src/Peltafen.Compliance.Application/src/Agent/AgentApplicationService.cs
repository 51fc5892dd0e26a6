/*
 * Lists the current tenant's task status records and lets users cancel tasks. The list is filtered
 * by creation date and optional task names, then sorted and paged, and it returns the tenant's
 * known task names with it. Cancellation either deletes a queued Hangfire job and marks the record
 * canceled at once, or only sets a cancellation flag on the record.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Agent
{
    [AbpAuthorize("Agent.Permissions")]
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class AgentApplicationService : ComplianceAppServiceBase, IAgentApplicationService
    {
        private readonly TaskStatusRepository _taskStatusRepository;

        public AgentApplicationService(TaskStatusRepository taskStatusRepository)
        {
            this.LocalizationSourceName = "Agent";
            _taskStatusRepository = taskStatusRepository;
        }


        [HttpPost]
        [AbpAuthorize("Agent.Permissions.TaskLog.Viewer")]
        public async Task<TaskStatusListOutput> GetTaskStatusForUIList(TaskStatusListInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // Both From and To are inclusive bounds on CreatedOnUtc. A null or empty
            // TaskFriendlyNames array adds no name filter.
            var query = _taskStatusRepository.GetAll().AsNoTracking().Include(p => p.User).Where(x => x.TenantId == tenantId && x.CreatedOnUtc >= input.From && x.CreatedOnUtc <= input.To)
                .WhereIf(input.TaskFriendlyNames != null && input.TaskFriendlyNames.Length > 0, p => input.TaskFriendlyNames.Contains(p.TaskFriendlyName));
            // The count runs on the filtered query before paging, so the total covers every
            // matching row and not just the returned page.
            int totalCount = await query.CountAsync();

            // Sorting is applied as a dynamic LINQ ordering string, and PageBy then takes the page
            // described by the input.
            var task = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();

            return new TaskStatusListOutput
            {
                Items = new PagedResultDto<TaskStatusDto>
                (
                    totalCount,
                    ObjectMapper.Map<List<TaskStatusDto>>(task)
                ),
                TaskFriendlyNames = await _taskStatusRepository.GetAllAvailableTaskFriendlyNamesAsync(tenantId)
            };
        }

        [HttpGet]
        public async Task RequestJobCancellation(EntityDto<string> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            var taskStatus = await _taskStatusRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
            // A record owned by another tenant gets the same not-found error as a missing one.
            if (taskStatus == null || taskStatus.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("TaskStatus.Msg.NotFound"));
            }

            if (taskStatus.Cancellable == false)
            {
                throw new UserFriendlyException(L("TaskStatus.Msg.InvalidOperationException"));
            }

            // A repeated request, a record already canceled or expired, or a task in progress
            // returns quietly and saves nothing.
            if (taskStatus.CancellationRequested || taskStatus.State == TaskState.Canceled || taskStatus.State == TaskState.Expired || taskStatus.State == TaskState.InProgress)
            {
                return;
            }

            // For example, a Queued record with a JobId has its job deleted and is marked canceled
            // here, while a Queued record without a JobId only gets the flag.
            if (taskStatus.JobId.IsPresent() && taskStatus.State == TaskState.Queued)
            {
                Hangfire.BackgroundJob.Delete(taskStatus.JobId);
                taskStatus.State = TaskState.Canceled;
                taskStatus.StatusText = L("BackgroundJobManagementService.StatusText.TaskState.Cancelled");
            }
            else
            {
                taskStatus.CancellationRequested = true;
            }

            await CurrentUnitOfWork.SaveChangesAsync();
        }
    }
}
