/*
 * Write endpoints for building workflow definitions and moving jobs along. Workflows, steps,
 * choices, choice targets and organization unit links are created, changed and deleted here, and
 * jobs are assigned or sent on through WorkflowService. The add, create and update methods set the
 * definition back to Draft before saving, and ApproveWorkflow is what moves it to Publish. Deletes
 * cascade by hand through private Impl methods: a workflow removes its unit links, a unit link
 * removes the steps handled by that unit, a step removes its own choices and the targets pointing
 * to it, and a choice removes its targets. Public delete methods turn database constraint errors
 * into localized messages.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.EntityFrameworkCore;
using Abp.Extensions;
using Abp.MultiTenancy;
using Abp.Organizations;
using Abp.UI;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.OrganizationUnitEx;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.Workflows
{
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public partial class WorkflowApplicationService : ComplianceAppServiceBase, IWorkflowApplicationService
    {
        /// <summary>
        /// Its WebRootPath is used to find the logo image drawn into the exported PDF.
        /// </summary>
        private readonly IWebHostEnvironment _hostingEnvironment;
        /// <summary>
        /// Stores exported PDF bytes under a FileDto token, which the client later uses to download
        /// them.
        /// </summary>
        private readonly ITempFileCacheManager _tempFileCacheManager;
        /// <summary>
        /// Gives the query methods direct DbSet access, including the InboxViewDto set, alongside
        /// the repositories below.
        /// </summary>
        private readonly IDbContextProvider<ComplianceDbContext> _dbContextProvider;
        private readonly UserManager _userManager;
        private readonly IRepository<OrganizationUnit, long> _organizationUnitRepository;
        private readonly IRepository<Abp.Authorization.Users.UserOrganizationUnit, long> _userOrganizationUnitRepository;
        private readonly IRepository<OrganizationUnitDetails, long> _organizationUnitDetailsRepository;
        private readonly IRepository<WorkflowDefinition, string> _workflowDefinitionRepository;
        private readonly IRepository<WorkflowDefinitionOU, string> _workflowDefinitionOURepository;
        private readonly IRepository<Step, string> _stepRepository;
        private readonly IRepository<Choice, string> _choiceRepository;
        private readonly IRepository<ChoiceTarget, string> _choiceTargetRepository;
        private readonly IRepository<Job, string> _jobRepository;
        /// <summary>
        /// Carries out Back, Forward and Pospone, and loads definitions as WorkflowDefinitionInfo
        /// for the edit and navigation endpoints.
        /// </summary>
        private readonly WorkflowService _workflowService;
        /// <summary>
        /// A concrete repository type that exposes the inbox event-type queries as well as the
        /// instance set read by the PDF export.
        /// </summary>
        private readonly WorkflowInstanceRepository _workflowInstanceRepository;

        public WorkflowApplicationService(
            IWebHostEnvironment hostingEnvironment,
            ITempFileCacheManager tempFileChangeManager,
            IDbContextProvider<ComplianceDbContext> dbContextProvider,
            UserManager userManager,
            IRepository<OrganizationUnit, long> organizationUnitRepository,
            IRepository<Abp.Authorization.Users.UserOrganizationUnit, long> userOrganizationUnitRepository,
            IRepository<OrganizationUnitDetails, long> organizationUnitDetailsRepository,
            IRepository<WorkflowDefinition, string> workflowDefinitionRepository,
            IRepository<WorkflowDefinitionOU, string> workflowDefinitionOURepository,
            IRepository<Step, string> stepRepository,
            IRepository<Choice, string> choiceRepository,
            IRepository<ChoiceTarget, string> choiceTargetRepository,
            IRepository<Job, string> jobRepository,
            WorkflowService workflowService,
            WorkflowInstanceRepository workflowInstanceRepository
            )
        {
            _hostingEnvironment = hostingEnvironment;
            _tempFileCacheManager = tempFileChangeManager;
            _dbContextProvider = dbContextProvider;
            _userManager = userManager;
            _organizationUnitRepository = organizationUnitRepository;
            _userOrganizationUnitRepository = userOrganizationUnitRepository;
            _organizationUnitDetailsRepository = organizationUnitDetailsRepository;
            _workflowDefinitionRepository = workflowDefinitionRepository;
            _workflowDefinitionOURepository = workflowDefinitionOURepository;
            _stepRepository = stepRepository;
            _choiceRepository = choiceRepository;
            _choiceTargetRepository = choiceTargetRepository;
            _jobRepository = jobRepository;
            _workflowService = workflowService;
            _workflowInstanceRepository = workflowInstanceRepository;

            // All L(...) keys in this class are resolved against the "Workflows" localization
            // source.
            LocalizationSourceName = "Workflows";
        }

        [HttpPost]
        [AbpAuthorize("WorkflowsModule.Manage")]
        public async Task<ChoiceInfo> AddChoice(ChoiceEditInput input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();

            // A choice needs at least one target. DeleteStepImplAsync keeps the same rule by
            // deleting any choice whose last target it removes.
            if (!input.Targets.Any())
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.ChoiceWithNoTarget"));
            }

            // Choice names are unique per step within the tenant. This check runs before the step
            // itself is confirmed to exist.
            Choice choice0 = await _choiceRepository.FirstOrDefaultAsync(x => x.Name == input.Name && x.StepId == input.StepId && x.TenantId == tenantId);

            if (choice0 != null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.ChoiceDuplicated"));
            }

            // The step must belong to the current tenant. Its WorkflowId then leads to the
            // definition that is set to Draft.
            Step step = _stepRepository.FirstOrDefault(x => x.Id == input.StepId && x.TenantId == tenantId);

            if (step == null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.StepNotFound"));
            }

            WorkflowDefinition wflow = await _workflowDefinitionRepository.FirstOrDefaultAsync(x => x.Id == step.WorkflowId);

            if (wflow == null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.NotFound"));
            }

            // The definition goes to Draft before anything is inserted. Nothing is stored until
            // SaveChangesAsync at the end, so a missing target step below leaves both the state
            // and the choice unsaved.
            wflow.State = DefinitionState.Draft;
            await _workflowDefinitionRepository.UpdateAsync(wflow);

            // The id is a new GUID string, so the choice can be mapped to ChoiceInfo and given
            // targets before it is saved.
            Choice choice = await _choiceRepository.InsertAsync(new Choice
            {
                Id = Guid.NewGuid().ToString(),
                StepId = step.Id,
                Name = input.Name,
                TenantId = tenantId
            });

            var choiceInfo = ObjectMapper.Map<ChoiceInfo>(choice);

            choiceInfo.Targets = new List<ChoiceTargetInfo>();

            foreach (var target in input.Targets)
            {
                // The step variable is reused for each target's step. Every target step must exist
                // in the tenant, or the whole call fails with StepNotFound.
                step = _stepRepository.FirstOrDefault(x => x.Id == target.TargetStepId && x.TenantId == tenantId);

                if (step == null)
                {
                    throw new UserFriendlyException(L("Workflows.WorkflowDefinition.StepNotFound"));
                }

                var ct = await _choiceTargetRepository.InsertAsync(new ChoiceTarget
                {
                    Id = Guid.NewGuid().ToString(),
                    ChoiceId = choice.Id,
                    TargetStepId = target.TargetStepId,
                    TenantId = tenantId
                });

                // Targets are returned in input order, each mapped from its inserted row.
                choiceInfo.Targets.Add(ObjectMapper.Map<ChoiceTargetInfo>(ct));
            }

            await CurrentUnitOfWork.SaveChangesAsync();

            return choiceInfo;
        }

        [HttpPost]
        [AbpAuthorize("WorkflowsModule.Manage")]
        public async Task<WorkflowDefinitionOUDto> AddOrganizationUnit(WorkflowDefinitionOUEditInput input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();

            // When a link for this workflow and unit already exists, the method returns null
            // without an error and without setting Draft, so callers must handle a null result.
            WorkflowDefinitionOU wdou0 = await _workflowDefinitionOURepository.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.WorkflowId == input.WorkflowId && x.OrganizationUnitId == input.OrganizationUnitId);

            if (wdou0 != null)
            {
                return null;
            }

            WorkflowDefinition wflow = await _workflowDefinitionRepository.FirstOrDefaultAsync(x => x.Id == input.WorkflowId && x.TenantId == tenantId);

            if (wflow == null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.NotFound"));
            }

            wflow.State = DefinitionState.Draft;
            await _workflowDefinitionRepository.UpdateAsync(wflow);

            WorkflowDefinitionOU wdou = await _workflowDefinitionOURepository.InsertAsync(new WorkflowDefinitionOU
            {
                Id = Guid.NewGuid().ToString(),
                WorkflowId = input.WorkflowId,
                OrganizationUnitId = input.OrganizationUnitId,
                TenantId = tenantId
            });

            // The link is saved first so that the follow-up query, which loads the
            // OrganizationUnit navigation the DTO needs, can find the new row.
            await CurrentUnitOfWork.SaveChangesAsync();

            WorkflowDefinitionOU rdou = await _workflowDefinitionOURepository.GetAll().Include(x => x.OrganizationUnit).FirstOrDefaultAsync(x => x.Id == wdou.Id);

            return ObjectMapper.Map<WorkflowDefinitionOUDto>(rdou);

        }

        [HttpPost]
        public async Task AssignJobToUser(Inbox.JobUserAssignInput input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();

            var job = await _jobRepository.FirstOrDefaultAsync(x => x.Id == input.JobId && x.TenantId == tenantId);

            if (job == null)
            {
                throw new UserFriendlyException(L("Workflows.Job.NotFound"));
            }

            // A user id assigns the job to that user and records the session user as the one who
            // assigned it. In TryTakeJob, AssignedUserId then blocks every other user.
            if (input.UserId != null)
            {
                // Mark who made the assignment
                job.AssigneeUserId = AbpSession.UserId;
                job.AssignedUserId = (long)input.UserId;
            }
            else
            {
                // Reset assignee
                job.AssigneeUserId = null;
                // Clearing the assigned user makes the job takeable again, subject to the manager
                // flag checked in TryTakeJob.
                job.AssignedUserId = null;
            }

            await _jobRepository.UpdateAsync(job);
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        [HttpPost]
        [AbpAuthorize("WorkflowsModule.Manage")]
        public async Task ApproveWorkflow(WorkflowDefinitionApprovalEditInput input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();

            WorkflowDefinition wflow = await _workflowDefinitionRepository.FirstOrDefaultAsync(x => x.Id == input.WorkflowId && x.TenantId == tenantId);

            if (wflow == null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.NotFound"));
            }

            // Publish is set whatever the current state is. Any later add, create or update call
            // puts the definition back to Draft.
            wflow.State = DefinitionState.Publish;
            await _workflowDefinitionRepository.UpdateAsync(wflow);

            await CurrentUnitOfWork.SaveChangesAsync();
        }

        [HttpPost]
        public async Task Back(BackStep input)
        {
            try
            {
                // Validation errors reach the user as e.ToString(), which includes the exception
                // type and stack trace, while Pospone passes only Message.
                await _workflowService.BackAsync(input);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
            catch (Errors.ValidationException e)
            {
                throw new UserFriendlyException(e.ToString());
            }
        }

        [HttpPost]
        [AbpAuthorize("WorkflowsModule.Manage")]
        public async Task<StepInfo> CreateOrUpdateStep(StepEditInput input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();

            WorkflowDefinition wflow = await _workflowDefinitionRepository.FirstOrDefaultAsync(x => x.Id == input.WorkflowId && x.TenantId == tenantId);

            if (wflow == null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.NotFound"));
            }

            // This is set before either branch, so both editing and adding a step mark the
            // definition Draft. The UpdateAsync call after the branches stores the change.
            wflow.State = DefinitionState.Draft;

            Step step;

            if (input.Id.IsPresent())
            {
                step = await _stepRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

                if (step == null)
                {
                    throw new UserFriendlyException(L("Workflows.WorkflowDefinition.StepNotFound"));
                }

                // Editing copies every editable field from the input, AssignOption included as
                // given.
                step.Name = input.Name;
                step.OUTratamientoId = input.OUTratamientoId;
                step.DaysToExpiration = input.DaysToExpiration;
                step.CanBePosponed = input.CanBePosponed;
                step.Procedure = input.Procedure;
                step.AssignOption = input.AssignOption;

                step = await _stepRepository.UpdateAsync(step);
            }
            else
            {
                // The number of steps already in this workflow decides whether the new step is the
                // first one.
                var stepcount = await _stepRepository.CountAsync(x => x.WorkflowId == wflow.Id);

                // Only the first step turns SameOU into OthersInOU. Example: with stepcount 0,
                // SameOU is stored as OthersInOU; with stepcount 2, SameOU stays SameOU. Other
                // options pass through unchanged.
                step = await _stepRepository.InsertAsync(new Step
                {
                    Id = Guid.NewGuid().ToString(),
                    WorkflowId = input.WorkflowId,
                    Name = input.Name,
                    OUTratamientoId = input.OUTratamientoId,
                    DaysToExpiration = input.DaysToExpiration,
                    CanBePosponed = input.CanBePosponed,
                    Procedure = input.Procedure,
                    AssignOption = (stepcount == 0 && input.AssignOption == JobAssignOption.SameOU) ? JobAssignOption.OthersInOU : input.AssignOption,
                    TenantId = tenantId
                });

                // The first step of a workflow becomes its initial step automatically.
                // SetInitialStep can change that later.
                if (stepcount == 0)
                {
                    wflow.InitialStepId = step.Id;
                }
            }

            await _workflowDefinitionRepository.UpdateAsync(wflow);

            await CurrentUnitOfWork.SaveChangesAsync();

            // After saving, the definition is reloaded through the workflow service with
            // organization units, so the step returned has the WorkflowDefinitionInfo shape and
            // not the raw entity.
            return (await _workflowService.LoadWorkflowDefinitionByIdAsync(tenantId, wflow.Id, loadOrgUnits: true))
                .Steps.FirstOrDefault(x => x.Id == step.Id);
        }

        [HttpPost]
        [AbpAuthorize("WorkflowsModule.Manage")]
        public async Task<WorkflowDefinitionDto> CreateOrUpdateWorkflow(WorkflowDefinitionEditInput input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();

            WorkflowDefinition wflow;

            if (input.Id.IsPresent())
            {
                // Names must be unique within the tenant. When editing, the workflow itself is
                // excluded, so keeping its current name passes.
                WorkflowDefinition rd1 = await _workflowDefinitionRepository.FirstOrDefaultAsync(x => x.Id != input.Id && x.Name == input.Name && x.TenantId == tenantId);

                if (rd1 != null)
                {
                    throw new UserFriendlyException(L("Workflows.WorkflowDefinition.Duplicated"));
                }

                wflow = await _workflowDefinitionRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

                if (wflow == null)
                {
                    throw new UserFriendlyException(L("Workflows.WorkflowDefinition.NotFound"));
                }

                wflow.Name = input.Name;
                // Even a rename with an unchanged name sends the definition back to Draft.
                wflow.State = DefinitionState.Draft;

                wflow = await _workflowDefinitionRepository.UpdateAsync(wflow);
            }
            else
            {
                // A new workflow may not reuse any existing name in the tenant.
                WorkflowDefinition rd1 = await _workflowDefinitionRepository.FirstOrDefaultAsync(x => x.Name == input.Name && x.TenantId == tenantId);

                if (rd1 != null)
                {
                    throw new UserFriendlyException(L("Workflows.WorkflowDefinition.Duplicated"));
                }

                // New definitions always start in Draft, with no initial step until one is added
                // or set.
                wflow = await _workflowDefinitionRepository.InsertAsync(new WorkflowDefinition
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = input.Name,
                    State = DefinitionState.Draft,
                    TenantId = tenantId
                });
            }

            await CurrentUnitOfWork.SaveChangesAsync();

            return ObjectMapper.Map<WorkflowDefinitionDto>(wflow);
        }

        [HttpPost]
        [AbpAuthorize("WorkflowsModule.Manage")]
        public async Task DeleteChoice(EntityDto<string> input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();

            var choice = await _choiceRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

            if (choice == null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.ChoiceNotFound"));
            }

            // A database constraint violation becomes a localized message. Any other
            // DbUpdateException goes to e.ReThrow().
            try
            {
                await DeleteChoiceImplAsync(choice);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
            catch (DbUpdateException e)
            {
                if (e.IsConstraintException())
                {
                    throw new UserFriendlyException(L("Workflows.WorkflowDefinition.ChoiceDeleteConstrained"));
                }

                e.ReThrow();
            }
        }

        private async Task DeleteChoiceImplAsync(Choice choice)
        {
            // Targets are deleted before their choice, so no target is left pointing at a choice
            // that has been removed.
            var cts = await _choiceTargetRepository.GetAll()
                .Where(x => x.ChoiceId == choice.Id)
                .ToListAsync();

            foreach (var ct in cts)
            {
                await DeleteChoiceTargetImplAsync(ct);
            }

            await _choiceRepository.DeleteAsync(choice);
        }

        [HttpPost]
        [AbpAuthorize("WorkflowsModule.Manage")]
        public async Task DeleteChoiceTarget(EntityDto<string> input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();

            var choiceTarget = await _choiceTargetRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

            if (choiceTarget == null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.ChoiceTargetNotFound"));
            }

            try
            {
                // Removing a single target does not delete its choice, even when it was the
                // choice's last target.
                await DeleteChoiceTargetImplAsync(choiceTarget);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
            catch (DbUpdateException e)
            {
                if (e.IsConstraintException())
                {
                    throw new UserFriendlyException(L("Workflows.WorkflowDefinition.ChoiceTargetDeleteConstrained"));
                }

                e.ReThrow();
            }
        }

        private async Task DeleteChoiceTargetImplAsync(ChoiceTarget choiceTarget)
        {
            await _choiceTargetRepository.DeleteAsync(choiceTarget);
        }

        [HttpPost]
        [AbpAuthorize("WorkflowsModule.Manage")]
        public async Task DeleteOrganizationUnit(EntityDto<string> input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();

            WorkflowDefinitionOU ounit = await _workflowDefinitionOURepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

            if (ounit == null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.OUnitNotFound"));
            }

            try
            {
                await DeleteOrganizationUnitImplAsync(ounit);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
            catch (DbUpdateException e)
            {
                if (e.IsConstraintException())
                {
                    throw new UserFriendlyException(L("Workflows.WorkflowDefinition.OUnitDeleteConstrained"));
                }

                e.ReThrow();
            }
        }

        private async Task DeleteOrganizationUnitImplAsync(WorkflowDefinitionOU ounit)
        {
            // Every step of this workflow handled by the unit, found by OUTratamientoId, is
            // removed together with the link, along with its choices and the targets pointing to
            // it.
            var steps = await _stepRepository.GetAll()
                .Where(x => x.WorkflowId == ounit.WorkflowId && x.OUTratamientoId == ounit.OrganizationUnitId)
                .ToListAsync();

            foreach (var step in steps)
            {
                await DeleteStepImplAsync(step);
            }

            await _workflowDefinitionOURepository.DeleteAsync(ounit);
        }

        [HttpPost]
        [AbpAuthorize("WorkflowsModule.Manage")]
        public async Task DeleteStep(EntityDto<string> input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();

            Step step = await _stepRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

            if (step == null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.StepNotFound"));
            }

            try
            {
                await DeleteStepImplAsync(step);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
            catch (DbUpdateException e)
            {
                if (e.IsConstraintException())
                {
                    throw new UserFriendlyException(L("Workflows.WorkflowDefinicion.StepDeleteConstrained"));
                }

                e.ReThrow();
            }
        }

        private async Task DeleteStepImplAsync(Step step)
        {
            List<Choice> choices = await _choiceRepository.GetAll()
                .Where(x => x.StepId == step.Id)
                .ToListAsync();

            foreach (Choice choice in choices)
            {
                await DeleteChoiceImplAsync(choice);
            }
            // Saving here means the next query no longer returns targets already deleted with this
            // step's own choices. Without it, a choice of this step that points back to the step
            // would be found again and deleted twice.
            await CurrentUnitOfWork.SaveChangesAsync();

            List<ChoiceTarget> cts = await _choiceTargetRepository.GetAll()
                .Where(x => x.TargetStepId == step.Id)
                .ToListAsync();

            foreach (ChoiceTarget choiceTarget in cts)
            {
                await DeleteChoiceTargetImplAsync(choiceTarget);
                // Each deletion is saved before counting, so the count sees it.
                await CurrentUnitOfWork.SaveChangesAsync();

                // A choice left with no targets is deleted too. Example: choice C targets steps S
                // and T; deleting S keeps C with its target to T, but if C targeted only S, C is
                // removed.
                if (await _choiceTargetRepository.CountAsync(x => x.ChoiceId == choiceTarget.ChoiceId) == 0)
                {
                    Choice c = await _choiceRepository.FirstOrDefaultAsync(x => x.Id == choiceTarget.ChoiceId);
                    await DeleteChoiceImplAsync(c);
                }
            }

            WorkflowDefinition wfd = await _workflowDefinitionRepository.FirstOrDefaultAsync(x => x.Id == step.WorkflowId);

            // When the deleted step was the initial one, the definition has no initial step until
            // SetInitialStep sets one.
            if (wfd.InitialStepId == step.Id)
            {
                wfd.InitialStepId = null;
                _workflowDefinitionRepository.Update(wfd);
            }

            await _stepRepository.DeleteAsync(step);
        }

        [HttpPost]
        [AbpAuthorize("WorkflowsModule.Manage")]
        public async Task DeleteWorkflowDefinition(EntityDto<string> input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();

            WorkflowDefinition wflow = await _workflowDefinitionRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

            if (wflow == null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.NotFound"));
            }

            try
            {
                await DeleteWorkflowDefinitionAsync(wflow);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
            catch (DbUpdateException e)
            {
                if (e.IsConstraintException())
                {
                    throw new UserFriendlyException(L("Workflows.WorkflowDefinition.DeleteConstrained"));
                }

                e.ReThrow();
            }
        }

        private async Task DeleteWorkflowDefinitionAsync(WorkflowDefinition wflow)
        {
            // Steps are reached only through the workflow's unit links, by their OUTratamientoId.
            var ous = await _workflowDefinitionOURepository.GetAll().Where(x => x.WorkflowId == wflow.Id).ToListAsync();

            foreach (var ou in ous)
            {
                await DeleteOrganizationUnitImplAsync(ou);
            }

            await _workflowDefinitionRepository.DeleteAsync(wflow);
        }

        [HttpPost]
        public async Task Forward(ForwardWorkflow input)
        {
            try
            {
                // Errors are handled as in Back: a validation error is turned into a user-facing
                // message made from e.ToString().
                await _workflowService.ForwardAsync(input);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
            catch (Errors.ValidationException e)
            {
                throw new UserFriendlyException(e.ToString());
            }
        }

    }
}
