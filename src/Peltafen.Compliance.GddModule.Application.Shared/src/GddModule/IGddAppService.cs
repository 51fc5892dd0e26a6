/*
 * Declares the Gdd parametrization operations over four kinds of records: API calls, forms,
 * workflows and workflow steps. Each kind has a CreateOrUpdate that takes its edit input, a Delete
 * and a fetch, both keyed by EntityDto. API calls, forms and workflows are listed paged through
 * their list inputs. Steps are not paged; they are fetched for one workflow at a time.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Gdd parametrization: API calls, forms, workflows and their steps.
    /// </summary>
    public interface IGddAppService : IApplicationService
    {
        Task<ApiDto> CreateOrUpdateApi(ApiEditInput input);

        Task DeleteApi(EntityDto input);

        Task<ApiDto> GetApiForEdit(EntityDto input);

        Task<PagedResultDto<ApiDto>> GetApis(ApiListInput input);

        Task<FormularioDto> CreateOrUpdateFormulario(FormularioEditInput input);

        Task DeleteFormulario(EntityDto input);

        Task<FormularioDto> GetFormularioForEdit(EntityDto input);

        Task<PagedResultDto<FormularioDto>> GetFormularios(FormulariosInput input);

        /// <summary>
        /// The returned WorkflowDto has room for the workflow's steps in WorkflowPasos.
        /// </summary>
        Task<WorkflowDto> CreateOrUpdateWorkflow(WorkflowEditInput input);

        Task DeleteWorkflow(EntityDto input);

        Task<WorkflowDto> GetWorkflow(EntityDto input);

        Task<PagedResultDto<WorkflowDto>> GetWorkflows(WorkflowListInput input);

        Task<WorkflowPasoDto> CreateOrUpdateWorkflowPaso(WorkflowPasoEditInput input);

        Task DeleteWorkflowPaso(EntityDto input);

        Task<WorkflowPasoDto> GetWorkflowPaso(EntityDto input);

        /// <summary>
        /// The steps of the workflow whose Id is given.
        /// </summary>
        Task<List<WorkflowPasoDto>> GetWorkflowPasos(EntityDto input);
    }
}
