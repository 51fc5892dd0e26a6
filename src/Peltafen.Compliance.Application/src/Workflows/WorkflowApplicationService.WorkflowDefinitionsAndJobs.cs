/*
 * Serves workflow instances, definitions and jobs, and resolves the current tenant first in every
 * method to scope its lookups. Read paths use AsNoTracking with eager-loaded user references so
 * that AutoMapper-style mapping has what it needs. Write paths load an entity, change it, call
 * UpdateAsync and then SaveChangesAsync on the current unit of work before returning. Editing a
 * choice or the initial step pushes the owning definition back to Draft. Missing records and rule
 * violations surface as UserFriendlyException with localized keys.
 */
using Abp.Application.Services.Dto;
using System;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Peltafen.Compliance.Dto;
using Abp.Domain.Entities;
using Abp.Linq.Extensions;
using Abp.Extensions;
using Abp.Authorization;
using Peltafen.Compliance.Authorization;
using Abp.Domain.Repositories;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Peltafen.Compliance.Workflows.Inbox;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.Organizations.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Hosting;
using Peltafen.Compliance.Storage;
using Peltafen.Compliance.OrganizationUnitEx;
using Peltafen.Compliance.Authorization.Users;
using Abp.Organizations;
using Abp.MultiTenancy;
using Abp.Timing;

namespace Peltafen.Compliance.Workflows
{
    public partial class WorkflowApplicationService : ComplianceAppServiceBase, IWorkflowApplicationService
    {
        [HttpGet]
        public async Task<FileDto> GetWorkflowFileAsPdf(string id)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            // The Include calls load the creator and closer users in the same query, so the mapped
            // DTO can carry their details.
            WorkflowInstance instance = await _workflowInstanceRepository.GetAll()
                .AsNoTracking()
                .Include(x => x.CreatedByUser)
                .Include(x => x.ClosedByUser)
                .FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);

            // An instance that does not exist and one that belongs to another tenant produce the
            // same error.
            if (instance is null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowInstance.NotFound"));
            }

            var instanceDto = ObjectMapper.Map<WorkflowInstanceDto>(instance);
            // Jobs are matched only by the id of the instance that already passed the tenant
            // check. They are sorted newest first, so the exported file lists the latest job at
            // the top.
            JobDto[] jobs = ObjectMapper.Map<JobDto[]>(await _jobRepository.GetAll()
                .AsNoTracking()
                .Include(x => x.CreatedByUser)
                .Include(x => x.AssignedUser)
                .Include(x => x.AssigneeUser)
                .Include(x => x.AssignedOU)
                .Include(x => x.TreatedByUser)
                .Where(x => x.InstanceId == instance.Id)
                .OrderByDescending(x => x.CreatedOnUtc)
                .ToListAsync());
            // The exporter receives this image path under the web root together with the
            // localization manager.
            var fullImagePath = Path.Combine(_hostingEnvironment.WebRootPath, "Common", "Images", "peltafen-group.jpg");

            var exporter = new WorkflowExporterService(LocalizationManager, fullImagePath);
            var dto = new FileDto("Legajo.pdf", "application/pdf");
            // The PDF bytes are stored in the temp file cache under the dto's FileToken. The
            // returned dto holds only the name, MIME type and token, and the client later fetches
            // the content by that token.
            _tempFileCacheManager.SetFile(dto.FileToken, exporter.ExportToPdf(new WorkflowFileDto() { Instance = instanceDto, Jobs = jobs }));
            return dto;
        }

        [HttpGet]
        [AbpAuthorize(AppPermissions.WorkflowsModule.Manage)]
        public async Task<WorkflowDefinitionInfo> GetWorkflowForEdit(string id)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var definition = await _workflowService.LoadWorkflowDefinitionByIdAsync(tenantId, id, false);
            // A null from the workflow service, whether the id is unknown or belongs to another
            // tenant, becomes a localized not-found error.
            if (definition == null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.NotFound"));
            }
            return definition;
        }

        [HttpPost]
        [AbpAuthorize(AppPermissions.WorkflowsModule.Manage)]
        public async Task<PagedResultDto<WorkflowDefinitionDto>> GetWorkflowsForUIList(WorkflowDefinitionListInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var query = _workflowDefinitionRepository.GetAll()
                .Where(x => x.TenantId == tenantId)
                .WhereIf(!input.Filter.IsNullOrEmpty(), x => x.Name.Contains(input.Filter));
            // The count is taken before sorting and paging, so TotalCount reflects all matching
            // definitions and not just the current page.
            var totalCount = await query.CountAsync();
            var list = await query
                .OrderBy(input.Sorting)
                .PageBy(input).ToListAsync();
            return new PagedResultDto<WorkflowDefinitionDto>
            { 
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<WorkflowDefinitionDto>>(list)
            };
        }

        [HttpPost]
        [AbpAuthorize(AppPermissions.WorkflowsModule.Manage)]
        public async Task ModifyChoice(ChoiceEditInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            // The tenant is checked on the choice only. The step and the workflow are then reached
            // by following StepId and WorkflowId.
            var choice = await _choiceRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (choice == null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.ChoiceNotFound"));
            }
            // The rename happens before the step and workflow lookups. If either lookup throws,
            // the method exits before SaveChangesAsync is called.
            choice.Name = input.Name;
            await _choiceRepository.UpdateAsync(choice);

            var step = await _stepRepository.FirstOrDefaultAsync(x => x.Id == choice.StepId);
            if (step == null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.StepNotFound"));
            }
            var wflow = await _workflowDefinitionRepository.FirstOrDefaultAsync(x => x.Id == step.WorkflowId);
            if (wflow == null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.NotFound"));
            }
            // Any choice rename demotes the definition to Draft. For example, an Active definition
            // stops appearing in QueryApprovedWorkflows until it is activated again.
            wflow.State = DefinitionState.Draft;
            await _workflowDefinitionRepository.UpdateAsync(wflow);
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        [HttpPost]
        public async Task Pospone(PosponeJob input)
        {
            // Only a ValidationException from PosponeAsync is turned into a user-facing message.
            // Any other exception propagates unchanged.
            try
            {
                await _workflowService.PosponeAsync(input);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
            catch (ValidationException ex)
            {
                throw new UserFriendlyException(ex.Message);
            }
        }

        [HttpGet]
        public async Task<WorkflowDefinitionDto[]> QueryApprovedWorkflows(string filter = null)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            // Only Active definitions of the tenant are returned, ordered by name and unpaged.
            var query = _workflowDefinitionRepository.GetAll()
                .Where(x => x.TenantId == tenantId && x.State == DefinitionState.Active)
                .WhereIf(!filter.IsNullOrEmpty(), x => x.Name.Contains(filter))
                .OrderBy(x => x.Name);

            return ObjectMapper.Map<WorkflowDefinitionDto[]>(await query.ToListAsync());
        }

        [HttpPost]
        [AbpAuthorize(AppPermissions.WorkflowsModule.Manage)]
        public async Task SetInitialStep(SetInitialStepEditInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var wflow = await _workflowDefinitionRepository.FirstOrDefaultAsync(x => x.Id == input.WorkflowId && x.TenantId == tenantId);
            if (wflow == null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.NotFound"));
            }

            // The step must belong to the same tenant as the workflow.
            var step = await _stepRepository.FirstOrDefaultAsync(x => x.Id == input.InitialStepId && x.TenantId == wflow.TenantId);
            if (step == null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.StepNotFound"));
            }

            // A step used as the initial step cannot keep the ManagerOnly assign option, so it is
            // reset to None and saved along with the workflow.
            if (step.AssignOption == JobAssignOption.ManagerOnly)
            {
                step.AssignOption = JobAssignOption.None;
                await _stepRepository.UpdateAsync(step);
            }

            wflow.InitialStepId = step.Id;
            // Changing the initial step, like renaming a choice, sends the definition back to
            // Draft.
            wflow.State = DefinitionState.Draft;
            await _workflowDefinitionRepository.UpdateAsync(wflow);
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        [HttpPost]
        public async Task SetPriority(JobSetPriorityInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var job = await _jobRepository.FirstOrDefaultAsync(x => x.Id == input.JobId && x.TenantId == tenantId);
            if (job == null)
            {
                throw new UserFriendlyException(L("Workflows.Job.NotFound"));
            }
            // The priority is copied from the input as given.
            job.Priority = input.Priority;
            await _jobRepository.UpdateAsync(job);
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        [HttpPost]
        public async Task TryTakeJob(EntityDto<string> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var job = await _jobRepository.GetAll().FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (job == null)
            {
                throw new UserFriendlyException(L("Workflows.Job.NotFound"));
            }
            else if (job.TakenByUserId.HasValue && job.TakenByUserId.Value != AbpSession.UserId)
            {
                // If the holder can't be found, a null name is passed into the localized message.
                var takenByUser = await _userManager.GetUserByIdAsync(job.TakenByUserId.Value);
                throw new UserFriendlyException(L("Workflows.Job.TakenBy", takenByUser?.FullName));
            }
            else if (job.AssignedUserId.HasValue && job.AssignedUserId.Value != AbpSession.UserId)
            {
                throw new UserFriendlyException(L("Workflows.Job.AssignedToOtherUser"));
            }
            // This checks whether the caller is the leader of the job's assigned organization
            // unit. It is evaluated even when the check below does not need it.
            var isJobFromOUManager = await _organizationUnitDetailsRepository.GetAll().AnyAsync(x => x.OrganizationUnitId == job.AssignedOUId && x.Leader_UserId == AbpSession.UserId);
            // A manager-only job with no specific assignee can be taken only by that leader. For
            // example, with AssignedToManager set to true, AssignedUserId null and the caller not
            // the leader, the call is rejected.
            if (!job.AssignedUserId.HasValue && job.AssignedToManager && !isJobFromOUManager)
            {
                throw new UserFriendlyException(L("Workflows.Job.AssignedToManager"));
            }

            // Only a Pending job moves to InProgress. Jobs in any other state keep their state,
            // but the taker and the take time are still overwritten.
            if (job.State == JobState.Pending)
            {
                job.State = JobState.InProgress;
            }
            // The take time is stored as the truncated value of Clock.Now.
            job.TakenAtUtc = Clock.Now.Truncate();
            job.TakenByUserId = AbpSession.UserId;
            await _jobRepository.UpdateAsync(job);
            await CurrentUnitOfWork.SaveChangesAsync();
        }
    }
}
