/*
 * Declares the contract of an ABP application service for editing workflow definitions and
 * handling the jobs that move through them, including inbox queries and file export. Extending
 * IApplicationService marks it as an ABP application service, and ITransientDependency has ABP's
 * dependency injection register implementations with a transient lifetime. Definitions, steps,
 * choices, choice targets and jobs are addressed by string ids, while organization units use long
 * ids.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.Organizations.Dto;
using Peltafen.Compliance.Workflows.Inbox;

namespace Peltafen.Compliance.Workflows
{
    public interface IWorkflowApplicationService : IApplicationService, ITransientDependency
    {
        /// <summary>
        /// A single entry point serves both creating and updating a definition and returns the
        /// resulting definition dto.
        /// </summary>
        Task<WorkflowDefinitionDto> CreateOrUpdateWorkflow(WorkflowDefinitionEditInput input);

        /// <summary>
        /// The filter parameter is optional and defaults to null when callers omit it.
        /// </summary>
        Task<WorkflowDefinitionDto[]> QueryApprovedWorkflows(string filter = null);

        Task<PagedResultDto<WorkflowDefinitionDto>> GetWorkflowsForUIList(WorkflowDefinitionListInput input);

        /// <summary>
        /// Each of the delete operations here and below takes its target as an EntityDto carrying a
        /// string id.
        /// </summary>
        Task DeleteWorkflowDefinition(EntityDto<string> input);

        Task DeleteStep(EntityDto<string> input);

        Task DeleteChoice(EntityDto<string> input);

        Task DeleteChoiceTarget(EntityDto<string> input);

        Task<StepInfo> CreateOrUpdateStep(StepEditInput input);

        Task<ChoiceInfo> AddChoice(ChoiceEditInput input);

        Task ModifyChoice(ChoiceEditInput input);

        Task<WorkflowDefinitionOUDto> AddOrganizationUnit(WorkflowDefinitionOUEditInput input);

        Task DeleteOrganizationUnit(EntityDto<string> input);

        Task<OrganizationUnitDto[]> GetAvailableOrganizationUnits(string id);

        Task<WorkflowDefinitionInfo> GetWorkflowForEdit(string id);

        Task ApproveWorkflow(WorkflowDefinitionApprovalEditInput input);

        Task<StepDto> GetStepForEdit(string id);

        Task SetInitialStep(SetInitialStepEditInput input);

        Task TryTakeJob(EntityDto<string> input);

        Task Forward(ForwardWorkflow input);

        Task Back(BackStep input);

        /// <summary>
        /// Erteleme
        /// </summary>
        Task Pospone(PosponeJob input);

        Task<StepInfo> GetJobStepInfo(string jobId);

        Task<WorkflowFileDto> GetWorkflowFile(string id);

        Task<FileDto> GetWorkflowFileAsPdf(string id);

        Task<InboxViewModel> GetInbox();

        Task<PagedResultDto<InboxViewDto>> GetInboxForUser(GetInboxInput input);

        Task<PagedResultDto<InboxViewDto>> GetInboxForLeader(GetInboxForLeaderInput input);

        /// <summary>
        /// Takes two kinds of key: a string choice-target id and a long organization unit id.
        /// </summary>
        Task<ChoiceTargetOUUsers> GetChoiceTargetOUUsers(string choiceTargetId, long organizationUnitId);

        Task<OrganizationUnitUserListDto[]> GetOrganizationUnitUserList(long organizationUnitId);

        Task AssignJobToUser(JobUserAssignInput input);

        Task SetPriority(JobSetPriorityInput input);

        /// <summary>
        /// The user and leader variants share the same shape and return name-value pairs scoped by
        /// a long organization unit id.
        /// </summary>
        Task<List<NameValue>> GetAvailableEventTypesForFilteringUserInbox(long organizationUnitId);

        Task<List<NameValue>> GetAvailableEventTypesForFilteringLeaderInbox(long organizationUnitId);

        /// <summary>
        /// Kişiye ait kapanmış işleri getirir.
        /// </summary>
        Task<InboxViewDto[]> GetClosedJobs(ClosedJobListInput input);

        Task<JobNavigation> GetJobNavigation(string jobId);
    }
}
