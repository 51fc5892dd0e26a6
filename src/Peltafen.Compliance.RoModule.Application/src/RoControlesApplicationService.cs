/*
 * Exposes tenant-scoped operations for controls and their executions: editing controls and their
 * links to risks, listing, soft-delete and recovery, and reading execution history. Every endpoint
 * first resolves the tenant with GetCurrentTenantOrCrash and then checks that any loaded row
 * carries the same TenantId, returning a not-found message otherwise. Most methods work directly
 * on the ComplianceDbContext of the current unit of work. Creating and registering executions is
 * passed on to RoProcessService with the tenant and user ids. Writes are committed with a single
 * CurrentUnitOfWork.SaveChangesAsync at the end of each method.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.Organizations;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Organizations.Dto;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// ABP's AbpAuthorize passes when the user holds any one of the listed permissions; methods
    /// that add their own AbpAuthorize with the Manager permission require that permission as well.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize("Ro.Tenant", "Ro.Tenant.RiskMap", "Ro.Tenant.RiskMap.Manager")]
    public class RoControlesApplicationService : RoApplicationServiceBase, IRoControlesApplicationService
    {
        /// <summary>
        /// Receives the execution requests from CreateControlEjecucionOrGetTheCurrentOne and
        /// RegisterControlEjecucion.
        /// </summary>
        private readonly RoProcessService _roProcessService;
        /// <summary>
        /// Used only by DeleteControl; the other methods query the DbContext directly.
        /// </summary>
        private readonly IRepository<RoControl, string> _roControlRepository;

        public RoControlesApplicationService(
            RoProcessService roProcessService,
            IRepository<RoControl, string> roControlRepository)
        {
            _roProcessService = roProcessService;
            _roControlRepository = roControlRepository;
        }

        [HttpPost]
        public async Task<string> CreateControlEjecucionOrGetTheCurrentOne(RoCreateControlEjecucionEditInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            // Nullable.Value throws InvalidOperationException when the session has no user, so
            // anonymous calls fail here before reaching the process service.
            var userId = AbpSession.UserId!.Value;

            return await _roProcessService.CreateControlEjecucionOrGetTheCurrentOneAsync(
                tenantId, userId, input
            );
        }

        [HttpPost]
        [AbpAuthorize("Ro.Tenant.RiskMap.Manager")]
        public async Task CreateOrUpdateControl(RoControlEditInput input)
        {
            // Every change below is tracked by this context, so the closing SaveChangesAsync
            // commits the control and its risk links together.
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();

            // The soft-delete filter is off for the whole method, so the name check and the lookup
            // by Id also see deleted controls.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // Runs before any change is staged, so a duplicate name aborts the call with
                // nothing written.
                await ValidateUniqueKey(tenantId, cntx, input);

                if (input.Id.IsPresent())
                {
                    RoControl? control = await cntx.RoControl.FirstOrDefaultAsync(x => x.Id == input.Id);
                    if (control == null || control.TenantId != tenantId)
                    {
                        throw new UserFriendlyException(L("RoControl.Msg.NotFound"));
                    }
                    control.Name = input.Name;
                    control.Documentation = input.Documentation;
                    control.ResponsibleOUId = input.ResponsibleOUId;
                    control.TipoMitiganteId = input.TipoMitiganteId;
                    control.TipoMotivoFactorId = input.TipoMotivoFactorId;
                    control.Frecuencia = input.Frecuencia;
                    // When IsPresent() is false for the workflow id, the control is stored with no
                    // workflow.
                    control.WorkflowDefinitionId = input.WorkflowDefinitionId.IsPresent()
                        ? input.WorkflowDefinitionId
                        : null!;
                    cntx.RoControl.Update(control);

                    // A null list is treated as empty, so an update with no risk list leaves the
                    // existing links untouched.
                    input.RelatedRisks ??= [];
                    // Example: for RelatedRisks [{Id 5, IsDeleted}, {Id null, RiskId r}, {Id 8}],
                    // link 5 is removed, a new link to r is added, and link 8 is kept because it
                    // is neither new nor flagged as deleted.
                    var idsToDelete = input
                        .RelatedRisks
                        .Where(r => r.Id.HasValue && r.Id.Value > 0 && r.IsDeleted)
                        .Select(r => r.Id!.Value);

                    // The ControlId and TenantId conditions restrict removal to links of this
                    // control, so ids belonging to other controls are ignored. idsToDelete is
                    // translated into an IN list by EF Core.
                    foreach (RoRelationControlRisk t in cntx.RoRelationControlRisk.Where(x => idsToDelete.Contains(x.Id) && x.ControlId == control.Id && x.TenantId == tenantId))
                        cntx.RoRelationControlRisk.Remove(t);

                    // Entries without a positive Id count as new links.
                    foreach (RoRelationControlRiskEditInput riesgo in input.RelatedRisks.Where(r => !r.Id.HasValue || r.Id.Value <= 0))
                    {
                        cntx.RoRelationControlRisk.Add(new RoRelationControlRisk
                        {
                            RiskId = riesgo.RiskId,
                            ControlId = control.Id,
                            TenantId = tenantId
                        });
                    }
                }
                else
                {
                    // The key joins a new Guid and the tenant id with '@', for example "<guid>@7"
                    // for tenant 7, so it is generated here rather than by the database.
                    string controlId = $"{Guid.NewGuid()}@{tenantId}";
                    cntx.RoControl.Add(new RoControl()
                    {
                        Id = controlId,
                        TenantId = tenantId,
                        Name = input.Name,
                        Documentation = input.Documentation,
                        ResponsibleOUId = input.ResponsibleOUId,
                        TipoMitiganteId = input.TipoMitiganteId,
                        TipoMotivoFactorId = input.TipoMotivoFactorId,
                        Frecuencia = input.Frecuencia,
                        WorkflowDefinitionId = input.WorkflowDefinitionId.IsPresent()
                            ? input.WorkflowDefinitionId
                            : null!
                    });

                    if (input.RelatedRisks != null && input.RelatedRisks.Any())
                    {
                        // Each entry becomes one link row; Id and IsDeleted on the entries are not
                        // read when creating.
                        for (int i = 0; i < input.RelatedRisks.Count(); i++)
                        {
                            cntx.RoRelationControlRisk.Add(new RoRelationControlRisk()
                            {
                                RiskId = input.RelatedRisks[i].RiskId!,
                                ControlId = controlId,
                                TenantId = tenantId
                            });
                        }
                    }
                }

                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Rejects a name already used by another control of the same tenant. On update the
        /// control's own Id is excluded, so saving a control under its unchanged name passes.
        /// Because the caller disables the soft-delete filter, names of deleted controls also
        /// count.
        /// </summary>
        private async Task ValidateUniqueKey(int tenantId, ComplianceDbContext cntx, RoControlEditInput input)
        {
            if (input.Id.IsPresent())
            {
                if (await cntx.RoControl
                    .AnyAsync(x => x.Id != input.Id && x.Name == input.Name && x.TenantId == tenantId))
                {
                    throw new UserFriendlyException(L("RoControl.Msg.Duplicate"));
                }
            }
            else
            {
                if (await cntx.RoControl
                    .AnyAsync(x => x.Name == input.Name && x.TenantId == tenantId))
                {
                    throw new UserFriendlyException(L("RoControl.Msg.Duplicate"));
                }
            }
        }

        [HttpPost]
        [AbpAuthorize("Ro.Tenant.RiskMap.Manager")]
        public async Task DeleteControl(EntityDto<string> input)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();

            // This lookup runs with the soft-delete filter on, so a control that is already
            // deleted is reported as not found.
            RoControl? control = await cntx.RoControl.FirstOrDefaultAsync(x => x.Id == input.Id);
            if (control == null || control.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("RoControl.Msg.NotFound"));
            }

            // RecoverControl is the counterpart of this call and clears IsDeleted, DeletionTime
            // and DeleterUserId.
            await _roControlRepository.DeleteAsync(control);
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        [HttpGet]
        public async Task<RoControlEjecucionEditDto> GetControlEjecucion(string id)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();

            // Loads the execution with the related data the DTO mapping uses, including each
            // system log's creator user, without tracking because nothing is saved.
            RoControlEjecucion? ejec = await 
                cntx
                .RoControlEjecucion
                .Include(p => p.Control)
                .Include(p => p.CreatedByUser)
                .Include(p => p.AsignadoOU)
                .Include(p => p.AsignadoUser)
                .Include(p => p.NotaPlanificacion)
                .Include(p => p.ComentarioEjecucion)
                .Include(p => p.SystemLogs!).ThenInclude(p => p.CreatorUser)
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id);
            
            if (ejec == null || ejec.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("RoControlEjecucion.Msg.NotFound"));
            }

            // Efectividades is a fixed list of four options whose values are the strings "0" to
            // "3", each paired with its localized label.
            return new RoControlEjecucionEditDto()
            {
                Ejecucion = ObjectMapper.Map<RoControlEjecucionDto>(ejec),
                Efectividades = [
                    new NameValueDto(L("RoControlEjecucion.Lbl.Efectividad.0"), "0"),
                    new NameValueDto(L("RoControlEjecucion.Lbl.Efectividad.1"), "1"),
                    new NameValueDto(L("RoControlEjecucion.Lbl.Efectividad.2"), "2"),
                    new NameValueDto(L("RoControlEjecucion.Lbl.Efectividad.3"), "3"),
                ],
            };
        }

        [HttpPost]
        public async Task<FullPagedResultDto<RoControlDto>> GetControlesForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();

            // Disabled so deleted rows can be returned when ShowDeletedItems is set.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // Because IsDeleted is compared to ShowDeletedItems, the list holds either only
                // active controls or only deleted ones, never both. This count ignores the text
                // filter.
                int totalUnfilteredCount = await cntx.RoControl
                    .CountAsync(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems);

                IQueryable<RoControl> query = cntx
                    .RoControl
                        .Include(x => x.ResponsibleOU)
                        .Include(x => x.TipoMitigante)
                        .Include(x => x.TipoMotivoFactor)
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(input.Filter.IsPresent(),
                        x => x.Name.Contains(input.Filter)
                    );

                // Counted after the name filter and before paging, so the client gets both the
                // filtered total and the unfiltered total from the count above.
                int totalCount = await query.CountAsync();

                List<RoControl> controleses = await query
                    .OrderBy(input.Sorting)
                    .PageBy(input)
                    .ToListAsync();

                return new FullPagedResultDto<RoControlDto>(
                    totalCount,
                    totalUnfilteredCount,
                    ObjectMapper.Map<List<RoControlDto>>(controleses)
                );
            }
        }

        [HttpGet]
        [AbpAuthorize("Ro.Tenant.RiskMap.Manager")]
        public async Task<RoControlEditDto> GetControlForEdit(EntityDto<string> input)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();

            // Stays null when no Id is given, so a new control gets only the option lists below.
            RoControlEditInput? dto = null;
            if (input.Id.IsPresent())
            {
                RoControl? control = await cntx.RoControl
                    .Include(x => x.ResponsibleOU)
                    .Include(x => x.RelatedRisks)
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == input.Id);
                if (control == null || control.TenantId != tenantId)
                {
                    throw new UserFriendlyException(L("RoControl.Msg.NotFound"));
                }
                dto = ObjectMapper.Map<RoControlEditInput>(control);
            }

            // Option lists are tenant-specific and exclude deleted entries; the two descriptive
            // lists are told apart only by PartitionKey.
            Descriptive[] mitigantes = await cntx.Descriptives.AsNoTracking()
                .Where(x => x.PartitionKey == "RiesgoOperativo.TipoMitigante" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToArrayAsync();

            Descriptive[] factores = await cntx.Descriptives.AsNoTracking()
                .Where(x => x.PartitionKey == "RiesgoOperativo.TipoMotivoFactor" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToArrayAsync();

            OrganizationUnit[] organizationUnits = await cntx.OrganizationUnits.AsNoTracking()
                .Where(x => x.TenantId == tenantId)
                .ToArrayAsync();

            // Only definitions in the Publish state can be offered for a control.
            WorkflowDefinition[] workflowDefinitions = await cntx.WorkflowDefinitions.AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.State == DefinitionState.Publish)
                .OrderBy(x => x.Name)
                .ToArrayAsync();

            return new RoControlEditDto()
            {
                Control = dto,
                TiposMitigantes = ObjectMapper.Map<DescriptiveDto[]>(mitigantes),
                TiposMotivosFactores = ObjectMapper.Map<DescriptiveDto[]>(factores),
                OrganizationUnits = ObjectMapper.Map<OrganizationUnitDto[]>(organizationUnits),
                Workflows = ObjectMapper.Map<WorkflowDefinitionDto[]>(workflowDefinitions),
            };
        }

        [HttpGet]
        public async Task<RoControlEjecucionHistDto> GetEjecucionHistoryForControl(string controlId)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();

            // The control is loaded first so that a control of another tenant is rejected before
            // any executions are read.
            RoControl? control = await cntx.RoControl
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == controlId);
            if (control == null || control.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("RoControl.Msg.NotFound"));
            }

            // Returns at most the 50 most recent executions of the control, newest first by
            // CreatedOnUtc.
            List<RoControlEjecucion> ejecucions = await cntx
                .RoControlEjecucion
                .Include(p => p.NotaPlanificacion)
                .Include(p => p.ComentarioEjecucion)
                .Include(p => p.CreatedByUser)
                .Include(p => p.AsignadoOU)
                .Include(p => p.AsignadoUser)
                .Include(p => p.EjecutorUser)
                .AsNoTracking()
                .Where(x => x.ControlId == control.Id)
                .OrderByDescending(x => x.CreatedOnUtc)
                .Take(50)
                .ToListAsync();

            return new RoControlEjecucionHistDto()
            {
                Control = ObjectMapper.Map<RoControlDto>(control),
                Ejecuciones = ObjectMapper.Map<RoControlEjecucionDto[]>(ejecucions),
            };
        }

        [HttpGet]
        public async Task<RoControlEjecucionDto[]> GetEjecucionHistoryFromEjecucion(string id)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();

            // The starting execution is checked against the tenant; the earlier ones reached
            // through PrevEjecutionId are loaded by id alone.
            RoControlEjecucion? ejec = await cntx
                .RoControlEjecucion
                .Include(p => p.Control)
                .Include(p => p.NotaPlanificacion)
                .Include(p => p.ComentarioEjecucion)
                .Include(p => p.CreatedByUser)
                .Include(p => p.AsignadoOU)
                .Include(p => p.AsignadoUser)
                .Include(p => p.EjecutorUser)
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id);
            if (ejec == null || ejec.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("RoControlEjecucion.Msg.NotFound"));
            }

            // The starting execution is always the first entry, so the loop starts at 1 and the
            // result never exceeds 50 entries.
            var result = new List<RoControlEjecucionDto>(50) { ObjectMapper.Map<RoControlEjecucionDto>(ejec) };
            // Walks the chain backwards. Example: A points to B, B points to C, C has no
            // PrevEjecutionId; the result is [A, B, C].
            for (int i = 1; i < 50; i++)
            {
                if (!ejec.PrevEjecutionId.IsPresent())
                {
                    break;
                }

                ejec = await cntx
                    .RoControlEjecucion
                    .Include(p => p.Control)
                    .Include(p => p.NotaPlanificacion)
                    .Include(p => p.ComentarioEjecucion)
                    .Include(p => p.CreatedByUser)
                    .Include(p => p.AsignadoOU)
                    .Include(p => p.AsignadoUser)
                    .Include(p => p.EjecutorUser)
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == ejec.PrevEjecutionId);
                // A previous id that matches no row ends the walk and keeps what was collected so
                // far.
                if (ejec == null) break;

                result.Add(ObjectMapper.Map<RoControlEjecucionDto>(ejec));
            }

            return result.ToArray();
        }

        [HttpGet]
        public async Task<RoRiskMapDto[]> GetRiesgosAsociadosAlControl(string controlId)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();

            // Unlike the other lookups, a missing or foreign control gives an empty array instead
            // of an error.
            RoControl? control = await cntx.RoControl.AsNoTracking().FirstOrDefaultAsync(x => x.Id == controlId);
            if (control == null || control.TenantId != tenantId)
            {
                // No debe existir, pero que no falle la consulta del riesgo
                return [];
            }

            // Primero traemos los IDs de los riesgos
            var riskIdsQuery = cntx.RoRelationControlRisk
                .AsNoTracking()
                .Where(x => x.ControlId == controlId)
                .Select(x => x.RiskId);

            // Luego consultamos los nodos por esos IDs
            RoRiskMapDto[] risks = ObjectMapper.Map<RoRiskMapDto[]>(await cntx.RoRiskMap
                .AsNoTracking()
                .Where(x => riskIdsQuery.Contains(x.Id) && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToArrayAsync());

            // Runs one extra query per risk, each filling LastEvaluations on the mapped DTO in
            // place.
            foreach (var risk in risks)
            {
                // Takes up to ten evaluations per risk, newest first by CreatedOnUtc.
                RoRiskMapEvaluation[] last3Evaluations = await cntx
                    .RoRiskMapEvaluation
                    .Include(p => p.ComentarioEvaluacion)
                    .Include(p => p.CreatedByUser)
                    .Include(p => p.EvaluadorUser)
                    .AsNoTracking()
                    .Where(x => x.RiskNodeId == risk.Id)
                    .OrderByDescending(x => x.CreatedOnUtc)
                    .Take(10)
                    .ToArrayAsync();
                risk.LastEvaluations = ObjectMapper.Map<RoRiskMapEvaluationDto[]>(last3Evaluations);
            }

            return risks;
        }

        [HttpPost]
        [AbpAuthorize("Ro.Tenant.RiskMap.Manager")]
        public async Task RecoverControl(EntityDto<string> input)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();

            // Disabled so the deleted control can be found; without it the lookup would return
            // null and report not found.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                RoControl? control = await cntx.RoControl.FirstOrDefaultAsync(x => x.Id == input.Id);
                if (control == null || control.TenantId != tenantId)
                {
                    throw new UserFriendlyException(L("RoControl.Msg.NotFound"));
                }

                // Clearing all three soft-delete fields makes the control count as active again in
                // GetControlesForList.
                control.IsDeleted = false;
                control.DeletionTime = null;
                control.DeleterUserId = null;

                cntx.RoControl.Update(control);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

        [HttpPost]
        public async Task RegisterControlEjecucion(RoControlEjecucionEditInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            // As in CreateControlEjecucionOrGetTheCurrentOne, an empty session user throws before
            // the process service is called.
            var userId = AbpSession.UserId!.Value;

            await _roProcessService.RegisterControlEjecucionAsync(
                tenantId, userId, input
            );
        }
    }
}
