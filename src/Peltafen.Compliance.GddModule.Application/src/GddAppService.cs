/*
 * Provides create, update, delete, fetch and paged-list operations for four tenant-scoped
 * entities: Api, Formulario, Workflow and WorkflowPaso. Each create-or-update validates its input
 * with an overloaded ValidateInputDto and resolves the tenant from the session, falling back to 1.
 * It then checks existence and uniqueness within that tenant, maps the input onto a new entity and
 * saves through the current unit of work. Deletes are physical; a constraint failure on save
 * becomes a localized user message and other update failures are rethrown. Workflow deletion
 * clears its steps first, step deletion walks the chain of following steps recursively, and
 * GetWorkflow reuses GetWorkflowPasos to attach the steps.
 */
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using Abp.Linq.Extensions;
using Peltafen.Compliance.GddModule.Entities;
using Abp.Extensions;
using System.Collections.Generic;
using Abp.Authorization;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.EntityFrameworkCore;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// GDD application service implementation.
    /// </summary>
    [AbpAuthorize("Gdd", "Gdd.Administration")]
    public class GddAppService : GddAppServiceBase, IGddAppService
    {
        /// <summary>
        /// Injected once by the constructor and shared by every method; the workflow repository is
        /// also queried when saving steps, to confirm the parent workflow.
        /// </summary>
        private readonly IRepository<Api> _apiRepository;
        private readonly IRepository<Formulario> _formularioRepository;
        private readonly IRepository<Workflow> _workflowRepository;
        private readonly IRepository<WorkflowPaso> _workflowPasoRepository;

        public GddAppService(
            IRepository<Api> apiRepository,
            IRepository<Formulario> formularioRepository,
            IRepository<Workflow> workflowRepository,
            IRepository<WorkflowPaso> workflowPasoRepository
            )
        {
            _apiRepository = apiRepository;
            _formularioRepository = formularioRepository;
            _workflowRepository = workflowRepository;
            _workflowPasoRepository = workflowPasoRepository;
        }

        #region api

        [HttpPost]
        public async Task<ApiDto> CreateOrUpdateApi(ApiEditInput input)
        {
            // When the session carries no tenant, tenant 1 is used, so host-level calls read and
            // write tenant 1's rows; every create, update and list method here starts with the
            // same fallback.
            var tenantId = AbpSession.TenantId ?? 1;
            // Validation runs before any query, so a missing EmpresaId, Nombre or LlamadaApi fails
            // without touching the database.
            ValidateInputDto(input);

            Api api;

            // A null Id selects insert and any value selects update; the update path first
            // confirms the row exists in this tenant, so an Id belonging to another tenant is
            // reported as not found.
            if (input.Id != null) // Update
            {
                if (!await _apiRepository.GetAll().AnyAsync(x => x.Id == input.Id && x.TenantId == tenantId))
                {
                    throw new UserFriendlyException(L("ApiNotFoundErrorMessage"));
                }
                // Check duplicate by nombre y empresaId and excluir el id del Api que se está actualizando 
                var existApi = await _apiRepository.FirstOrDefaultAsync(x => x.Nombre == input.Nombre && x.EmpresaId == input.EmpresaId && x.TenantId == tenantId && x.Id != input.Id);
                // The duplicate query excludes input.Id, so saving Api 7 again under its own
                // Nombre and EmpresaId passes, while taking the Nombre and EmpresaId pair already
                // held by Api 8 in the same tenant throws.
                if (existApi != null)
                {
                    throw new UserFriendlyException(L("ApiAlreadyExistsErrorMessage"));
                }
                // The entity is built fresh from the input rather than loaded, so UpdateAsync
                // writes every mapped field; TenantId is set after mapping so the stored row
                // carries the session tenant whatever the input held.
                api = ObjectMapper.Map<Api>(input);
                api.TenantId = tenantId;
                api = await _apiRepository.UpdateAsync(api);
            }
            else // Insert
            {
                // Check duplicate by nombre y empresaId
                var existApi = await _apiRepository.FirstOrDefaultAsync(x => x.Nombre == input.Nombre && x.EmpresaId == input.EmpresaId && x.TenantId == tenantId);
                if (existApi != null)
                {
                    throw new UserFriendlyException(L("ApiAlreadyExistsErrorMessage"));
                }
                api = ObjectMapper.Map<Api>(input);
                api.TenantId = tenantId;
                api = await _apiRepository.InsertAsync(api);
            }

            // Saving before the final mapping lets the returned DTO carry the Id the database
            // assigns on insert.
            await CurrentUnitOfWork.SaveChangesAsync();
            return ObjectMapper.Map<ApiDto>(api);
        }

        /// <summary>
        /// Looks the Api up by Id alone and removes the row physically with HardDeleteAsync rather
        /// than marking it deleted.
        /// </summary>
        public async Task DeleteApi(EntityDto input)
        {
            var api = await _apiRepository.FirstOrDefaultAsync(input.Id);

            if (api == null)
            {
                throw new UserFriendlyException(L("ApiNotFoundErrorMessage"));
            }

            try
            {
                await _apiRepository.HardDeleteAsync(api);
                // The save sits inside the try so that failures raised when the delete reaches the
                // database are caught below.
                await CurrentUnitOfWork.SaveChangesAsync();
            }
            catch (DbUpdateException dbUpdateException)
            {
                // A failure that IsConstraintException recognises becomes a localized message;
                // ReThrow passes any other update failure up to the caller.
                if (dbUpdateException.IsConstraintException())
                {
                    throw new UserFriendlyException(L("ApiDeleteConstraintErrorMessage"));
                }
                dbUpdateException.ReThrow();
            }
        }

        /// <summary>
        /// Returns the Api by Id as a DTO, throwing the not-found message when no row matches.
        /// </summary>
        public async Task<ApiDto> GetApiForEdit(EntityDto input)
        {
            var api = await _apiRepository.FirstOrDefaultAsync(input.Id);

            if (api == null)
            {
                throw new UserFriendlyException(L("ApiNotFoundErrorMessage"));
            }
            return ObjectMapper.Map<ApiDto>(api);
        }

        /// <summary>
        /// Marked HttpPost, so the list input with its filter, sorting and paging fields is sent as
        /// a POST.
        /// </summary>
        [HttpPost]
        public async Task<PagedResultDto<ApiDto>> GetApis(ApiListInput input)
        {

            var tenantId = AbpSession.TenantId ?? 1;

            // Rows are limited to the session tenant first; a non-empty Filter then keeps rows
            // whose Nombre or Descripcion contains it, and a null or empty Filter keeps every row
            // of the tenant.
            var query = _apiRepository.GetAll().Where(p => p.TenantId == tenantId)
                .WhereIf(!input.Filter.IsNullOrEmpty(), p =>
                    p.Nombre.Contains(input.Filter)
                    || p.Descripcion.Contains(input.Filter));

            // Counting before sorting and paging gives the total of the whole filtered set, which
            // PagedResultDto reports alongside the single page of items.
            var count = await query.CountAsync();

            // OrderBy takes the Sorting text and parses it at runtime through
            // System.Linq.Dynamic.Core, for example "Nombre desc"; PageBy then applies the skip
            // and max result count carried by the input.
            var items = await query
                .OrderBy(input.Sorting)
                .PageBy(input)
                .ToListAsync();

            var result = ObjectMapper.Map<List<ApiDto>>(items);

            return new PagedResultDto<ApiDto>(count, result);

        }

        #endregion

        #region formulario

        [HttpPost]
        public async Task<FormularioDto> CreateOrUpdateFormulario(FormularioEditInput input)
        {
            // Same flow as CreateOrUpdateApi, but uniqueness covers Nombre, Modulo and EmpresaId
            // together, so two forms may share a Nombre when their Modulo differs.
            var tenantId = AbpSession.TenantId ?? 1;
            ValidateInputDto(input);
            Formulario formulario;
            if (input.Id != null)
            {
                // A missing or other-tenant Id raises the FormularioDeleteErrorMessage text, the
                // same key DeleteFormulario uses when no row is found.
                if (!await _formularioRepository.GetAll().AnyAsync(x => x.Id == input.Id && x.TenantId == tenantId))
                {
                    throw new UserFriendlyException(L("FormularioDeleteErrorMessage"));
                }
                // Check duplicado formulario al actualizar no puede existir otro similar excluyendo el formulario actualizado 
                var existFormulario = await _formularioRepository.FirstOrDefaultAsync(x => x.Nombre == input.Nombre && x.Modulo == input.Modulo && x.EmpresaId == input.EmpresaId && x.Id != input.Id && x.TenantId == tenantId);
                if (existFormulario != null)
                {
                    throw new UserFriendlyException(L("FormularioAlreadyExistsErrorMessage"));
                }
                formulario = ObjectMapper.Map<Formulario>(input);
                formulario.TenantId = tenantId;
                formulario = await _formularioRepository.UpdateAsync(formulario);
            }
            else
            {
                // Check duplicado formulario al agregar 
                var existFormulario = await _formularioRepository.FirstOrDefaultAsync(x => x.Nombre == input.Nombre && x.Modulo == input.Modulo && x.EmpresaId == input.EmpresaId && x.TenantId == tenantId);
                if (existFormulario != null)
                {
                    throw new UserFriendlyException(L("FormularioAlreadyExistsErrorMessage"));
                }
                formulario = ObjectMapper.Map<Formulario>(input);
                formulario.TenantId = tenantId;
                formulario = await _formularioRepository.InsertAsync(formulario);
            }
            await CurrentUnitOfWork.SaveChangesAsync();
            return ObjectMapper.Map<FormularioDto>(formulario);
        }

        /// <summary>
        /// Hard-deletes the form by Id and turns constraint failures into a localized message, as
        /// DeleteApi does.
        /// </summary>
        public async Task DeleteFormulario(EntityDto input)
        {
            var formulario = await _formularioRepository.FirstOrDefaultAsync(input.Id);

            if (formulario == null)
            {
                throw new UserFriendlyException(L("FormularioDeleteErrorMessage"));
            }

            try
            {
                await _formularioRepository.HardDeleteAsync(formulario);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
            catch (DbUpdateException dbUpdateException)
            {
                if (dbUpdateException.IsConstraintException())
                {
                    throw new UserFriendlyException(L("FormularioDeleteConstraintErrorMessage"));
                }
                dbUpdateException.ReThrow();
            }
        }

        public async Task<FormularioDto> GetFormularioForEdit(EntityDto input)
        {
            // Unlike GetApiForEdit, the lookup result goes straight to the mapper with no
            // not-found check.
            var formulario = await _formularioRepository.FirstOrDefaultAsync(input.Id);

            return ObjectMapper.Map<FormularioDto>(formulario);
        }

        [HttpPost]
        public async Task<PagedResultDto<FormularioDto>> GetFormularios(FormulariosInput input)
        {
            var tenantId = AbpSession.TenantId ?? 1;

            // Only Nombre is searched by the filter, within the session tenant.
            var query = _formularioRepository.GetAll()
                .Where(p => p.TenantId == tenantId)
                .WhereIf(!input.Filter.IsNullOrEmpty(), p =>
                    p.Nombre.Contains(input.Filter)
                    );
            var count = await query.CountAsync();

            var formularios = await query
                .OrderBy(input.Sorting)
                .PageBy(input)
                .ToListAsync();

            var result = ObjectMapper.Map<List<FormularioDto>>(formularios);

            return new PagedResultDto<FormularioDto>(count, result);

        }

        #endregion

        #region workflow - PasoWorkflow                

        [HttpPost]
        public async Task<WorkflowDto> CreateOrUpdateWorkflow(WorkflowEditInput input)
        {
            // Workflows are unique per tenant by Proceso and EmpresaId; on update the duplicate
            // check excludes the workflow's own Id, as for Api and Formulario.
            var tenantId = AbpSession.TenantId ?? 1;

            ValidateInputDto(input);

            Workflow workflow;

            if (input.Id != null) // Update
            {
                if (!await _workflowRepository.GetAll().AnyAsync(x => x.Id == input.Id && x.TenantId == tenantId))
                {
                    throw new UserFriendlyException(L("WorkflowNotFoundErrorMessage"));
                }
                // Check duplicate by proceso y empresaId and excluir el id del Workflow que se está actualizando 
                var existWorkflow = await _workflowRepository.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Proceso == input.Proceso && x.EmpresaId == input.EmpresaId && x.Id != input.Id);
                if (existWorkflow != null)
                {
                    throw new UserFriendlyException(L("WorkflowAlreadyExistsErrorMessage"));
                }
                workflow = ObjectMapper.Map<Workflow>(input);
                workflow.TenantId = tenantId;
                workflow = await _workflowRepository.UpdateAsync(workflow);
            }
            else // Insert
            {
                // Check duplicate by proceso y empresaId
                var existWorkflow = await _workflowRepository.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Proceso == input.Proceso && x.EmpresaId == input.EmpresaId);
                if (existWorkflow != null)
                {
                    throw new UserFriendlyException(L("WorkflowAlreadyExistsErrorMessage"));
                }
                workflow = ObjectMapper.Map<Workflow>(input);
                workflow.TenantId = tenantId;
                workflow = await _workflowRepository.InsertAsync(workflow);
            }

            await CurrentUnitOfWork.SaveChangesAsync();
            return ObjectMapper.Map<WorkflowDto>(workflow);
        }

        public async Task DeleteWorkflow(EntityDto input)
        {
            // Looks the workflow up by Id; its steps are then loaded by WorkflowId before anything
            // is deleted.
            var workflow = await _workflowRepository.FirstOrDefaultAsync(input.Id);
            if (workflow == null)
            {
                throw new UserFriendlyException(L("WorkflowNotFoundErrorMessage"));
            }

            var workflowPasos = await _workflowPasoRepository.GetAllListAsync(x => x.WorkflowId == workflow.Id);

            // Each step is staged for hard deletion before the workflow itself, and a single save
            // commits them together, so a constraint failure on any of them surfaces through the
            // one catch below.
            try
            {
                foreach (var workflowPaso in workflowPasos)
                {
                    await _workflowPasoRepository.HardDeleteAsync(workflowPaso);
                }

                await _workflowRepository.HardDeleteAsync(workflow);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
            catch (DbUpdateException dbUpdateException)
            {
                if (dbUpdateException.IsConstraintException())
                {
                    throw new UserFriendlyException(L("WorkflowDeleteConstraintErrorMessage"));
                }
                dbUpdateException.ReThrow();
            }
        }

        public async Task<WorkflowDto> GetWorkflow(EntityDto input)
        {
            // Reads the workflow by Id and throws the not-found message when it is absent.
            var workflow = await _workflowRepository.FirstOrDefaultAsync(input.Id);

            if (workflow == null)
            {
                throw new UserFriendlyException(L("WorkflowNotFoundErrorMessage"));
            }

            var workflowDto = ObjectMapper.Map<WorkflowDto>(workflow);
            // Steps come through GetWorkflowPasos with the same Id, so they arrive ordered by Id
            // with OUTratamiento loaded.
            var workflowPasos = await GetWorkflowPasos(new EntityDto { Id = input.Id });
            workflowDto.WorkflowPasos = workflowPasos;

            return workflowDto;
        }


        [HttpPost]
        public async Task<PagedResultDto<WorkflowDto>> GetWorkflows(WorkflowListInput input)
        {
            var tenantId = AbpSession.TenantId ?? 1;

            // The filter matches on Proceso text within the session tenant.
            var query = _workflowRepository.GetAll()
                .Where(p => p.TenantId == tenantId)
                .WhereIf(!input.Filter.IsNullOrEmpty(), p =>
                    p.Proceso.Contains(input.Filter)
                    );

            var count = await query.CountAsync();

            var items = await query
                .OrderBy(input.Sorting)
                .PageBy(input)
                .ToListAsync();


            var result = ObjectMapper.Map<List<WorkflowDto>>(items);

            return new PagedResultDto<WorkflowDto>(count, result);
        }


        [HttpPost]
        public async Task<WorkflowPasoDto> CreateOrUpdateWorkflowPaso(WorkflowPasoEditInput input)
        {
            // Steps use the same tenant fallback and validation-first order as the other
            // create-or-update methods.
            var tenantId = AbpSession.TenantId ?? 1;
            ValidateInputDto(input);

            WorkflowPaso paso;

            // The parent workflow must exist in the session tenant for both insert and update;
            // steps have no uniqueness check, so several with the same Paso can be saved.
            if (!await _workflowRepository.GetAll().AnyAsync(x => x.Id == input.WorkflowId && x.TenantId == tenantId))
            {
                throw new UserFriendlyException(L("WorkflowNotFoundErrorMessage"));
            }

            if (input.Id != null)
            {
                // On update the step must exist in this tenant; its WorkflowId is taken from the
                // input, so the saved row points at whatever workflow the input names.
                if (!await _workflowPasoRepository.GetAll().AnyAsync(x => x.Id == input.Id && x.TenantId == tenantId))
                {
                    throw new UserFriendlyException(L("WorkflowPasoNotFoundErrorMessage"));
                }
                paso = ObjectMapper.Map<WorkflowPaso>(input);
                paso.TenantId = tenantId;
                paso = await _workflowPasoRepository.UpdateAsync(paso);
            }
            else
            {
                paso = ObjectMapper.Map<WorkflowPaso>(input);
                paso.TenantId = tenantId;
                paso = await _workflowPasoRepository.InsertAsync(paso);
            }
            await CurrentUnitOfWork.SaveChangesAsync();
            return ObjectMapper.Map<WorkflowPasoDto>(paso);
        }

        public async Task DeleteWorkflowPaso(EntityDto input)
        {
            // The step is found by Id; the chain of steps following it is handled by the recursive
            // helper.
            var paso = await _workflowPasoRepository.FirstOrDefaultAsync(input.Id);
            if (paso == null)
            {
                throw new UserFriendlyException(L("WorkflowPasoNotFoundErrorMessage"));
            }

            try
            {
                // The helper only stages deletes, so this SaveChangesAsync commits the whole chain
                // at once and its constraint failures land in the catch below.
                DeleteWorkflowPasoRecursively(paso);

                await CurrentUnitOfWork.SaveChangesAsync();
            }
            catch (DbUpdateException dbUpdateException)
            {
                if (dbUpdateException.IsConstraintException())
                {
                    throw new UserFriendlyException(L("WorkflowPasoDeleteConstraintErrorMessage"));
                }
                dbUpdateException.ReThrow();
            }
        }

        /// <summary>
        /// Deletes the step and every step chained after it, depth first, so a step is always
        /// removed after the steps that name it as PasoAnteriorId. The search is limited to the
        /// same WorkflowId. Visited steps are tracked, so a cycle in PasoAnteriorId links deletes
        /// each step once. The queries run synchronously with ToList and the deletes
        /// only stage changes; the caller's SaveChangesAsync commits them together.
        /// </summary>
        private void DeleteWorkflowPasoRecursively(WorkflowPaso paso)
        {
            DeleteWorkflowPasoRecursively(paso, new HashSet<int>());
        }

        private void DeleteWorkflowPasoRecursively(WorkflowPaso paso, HashSet<int> visitados)
        {
            // HashSet.Add returns false for an Id already seen, ending that branch; with steps 1
            // and 2 each naming the other as PasoAnteriorId, step 1 is reached twice but staged
            // for deletion once.
            if (!visitados.Add(paso.Id))
            {
                return;
            }
            // Buscar y eliminar los pasos que dependen del paso actual
            var dependentPasos = _workflowPasoRepository.GetAll()
                .Where(p => p.WorkflowId == paso.WorkflowId && p.PasoAnteriorId == paso.Id)
                .ToList();

            // Followers are handled before the current step is staged, so for a chain where 4
            // names 3 and 5 names 4 as PasoAnteriorId, deleting 3 stages 5, then 4, then 3.
            foreach (var dependentPaso in dependentPasos)
            {
                DeleteWorkflowPasoRecursively(dependentPaso, visitados);
            }
            // Eliminar el paso actual
            _workflowPasoRepository.HardDelete(paso);
        }


        /// <summary>
        /// Loads the step by Id together with its OUTratamiento navigation in one query, then
        /// throws the not-found message if nothing matched.
        /// </summary>
        public async Task<WorkflowPasoDto> GetWorkflowPaso(EntityDto input)
        {
            var workflowPaso = await _workflowPasoRepository.GetAll()
                .Where(p => p.Id == input.Id)
                .Include(p => p.OUTratamiento)
                .FirstOrDefaultAsync();

            if (workflowPaso == null)
            {
                throw new UserFriendlyException(L("WorkflowPasoNotFoundErrorMessage"));
            }

            return ObjectMapper.Map<WorkflowPasoDto>(workflowPaso);
        }

        /// <summary>
        /// Returns an empty list when no step has this WorkflowId; it does not check that the
        /// workflow itself exists.
        /// </summary>
        public async Task<List<WorkflowPasoDto>> GetWorkflowPasos(EntityDto input)
        {
            // Ordering by Id keeps the list order stable between calls, and the Include loads
            // OUTratamiento for each step in the same query.
            var workflowPasos = await _workflowPasoRepository.GetAll()
                .Where(p => p.WorkflowId == input.Id)
                .Include(p => p.OUTratamiento)
                .OrderBy(p => p.Id)
                .ToListAsync();

            return ObjectMapper.Map<List<WorkflowPasoDto>>(workflowPasos);
        }

        #endregion

        #region Validate Input DTOs

        /// <summary>
        /// Checks run in order and stop at the first failure, so an input missing both EmpresaId
        /// and Nombre reports only the EmpresaId message; IsNullOrEmpty rejects null and "" but
        /// lets a string such as " " through.
        /// </summary>
        private void ValidateInputDto(ApiEditInput input)
        {
            if (input.EmpresaId <= 0)
            {
                throw new UserFriendlyException(L("EmpresaRequiredErrorMessage"));
            }

            if (input.Nombre.IsNullOrEmpty())
            {
                throw new UserFriendlyException(L("ApiNombreRequiredErrorMessage"));
            }

            if (input.LlamadaApi.IsNullOrEmpty())
            {
                throw new UserFriendlyException(L("ApiLlamadaApiRequiredErrorMessage"));
            }
        }

        /// <summary>
        /// A form also needs a Modulo and a positive RepositorioId; zero and negative Ids are
        /// rejected alike.
        /// </summary>
        private void ValidateInputDto(FormularioEditInput input)
        {
            if (input.EmpresaId <= 0)
            {
                throw new UserFriendlyException(L("EmpresaRequiredErrorMessage"));
            }

            if (input.Modulo.IsNullOrEmpty())
            {
                throw new UserFriendlyException(L("FormularioModuloRequiredErrorMessage"));
            }

            if (input.Nombre.IsNullOrEmpty())
            {
                throw new UserFriendlyException(L("FormularioNombreRequiredErrorMessage"));
            }

            if (input.RepositorioId <= 0)
            {
                throw new UserFriendlyException(L("FormularioRepositorioIdRequiredErrorMessage"));
            }
        }

        /// <summary>
        /// A workflow needs only a positive EmpresaId and a non-empty Proceso.
        /// </summary>
        private void ValidateInputDto(WorkflowEditInput input)
        {
            if (input.EmpresaId <= 0)
            {
                throw new UserFriendlyException(L("EmpresaRequiredErrorMessage"));
            }

            if (input.Proceso.IsNullOrEmpty())
            {
                throw new UserFriendlyException(L("WorkflowProcesoRequiredErrorMessage"));
            }
        }

        /// <summary>
        /// A step needs a positive WorkflowId, a non-empty Paso and a positive OUTratamientoId;
        /// WorkflowId is only range-checked here, while CreateOrUpdateWorkflowPaso checks that the
        /// workflow exists.
        /// </summary>
        private void ValidateInputDto(WorkflowPasoEditInput input)
        {
            if (input.WorkflowId <= 0)
            {
                throw new UserFriendlyException(L("WorkflowPasoWorkflowIdRequiredMessage"));
            }
            if (input.Paso.IsNullOrEmpty())
            {
                throw new UserFriendlyException(L("WorkflowPasoPasoRequiredMessage"));
            }
            if (input.OUTratamientoId <= 0)
            {
                throw new UserFriendlyException(L("WorkflowPasoOUTratamientoIdRequiredMessage"));
            }
        }

        #endregion
    }
}
