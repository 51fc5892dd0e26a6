/*
 * Serves Ro action plans to tenant users who hold the "Ro.Tenant" permission. Reads load a plan
 * with its related data and reject plans from another tenant. The edit view also loads the plan's
 * source record, which is a control execution or a risk map evaluation chosen by TargetType. Step
 * registrations send the current tenant and user to RoProcessService, which does the writes.
 */
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.EntityFrameworkCore.Uow;
using Abp.MultiTenancy;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.RoModule.Operational;

namespace Peltafen.Compliance.RoModule;

[AbpAuthorize("Ro.Tenant")]
[MultiTenancySide(MultiTenancySides.Tenant)]
public class RoPlanDeAccionApplicationService : RoApplicationServiceBase, IRoPlanDeAccionApplicationService
{
    private readonly RoProcessService _roProcessService;

    public RoPlanDeAccionApplicationService(RoProcessService roProcessService)
    {
        _roProcessService = roProcessService;
    }

    [HttpGet]
    public async Task<RoPlanDeAccionEditDto> GetPlanDeAccion(string id)
    {
        // This uses the current unit of work's context, so UnitOfWorkManager.Current must be
        // non-null.
        var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
        var tenantId = GetCurrentTenantOrCrash();
        // AsNoTracking applies to the whole query wherever it sits in the chain. Changes made to
        // these entities are not saved. SystemLogs are loaded together with each log's creator
        // user.
        var plan = await cntx.RoPlanDeAccion
            .Include(p => p.ResponsibleOU)
            .Include(p => p.ResponsibleUser)
            .Include(p => p.ExecutionComment)
            .Include(p => p.ExecutionUser)
            .Include(p => p.VerificationOpinion)
            .Include(p => p.VerificationUser)
            .AsNoTracking()
            .Include(p => p.SystemLogs)
            .ThenInclude(p => p.CreatorUser)
            .FirstOrDefaultAsync(x => x.Id == id);
        // The query matches on id only and checks the tenant afterwards. A plan owned by another
        // tenant gets the same not-found error as a missing id.
        if (plan == null || plan.TenantId != tenantId)
        {
            throw new UserFriendlyException(L("RoPlanDeAccion.Msg.NotFound"));
        }

        // At most one of these two is set. Both stay null if TargetType is another value or if no
        // row matches InputEntityId. Neither case raises an error.
        RoControlEjecucion ejec = null;
        RoRiskMapEvaluation eval = null;
        switch (plan.TargetType)
        {
            // For example, TargetType RoControlEjecucion with InputEntityId "X" loads execution X
            // with its control and users, and eval stays null.
            case RoPlanDeAccionTargetType.RoControlEjecucion:
                ejec = await cntx.RoControlEjecucion
                    .Include(p => p.Control)
                    .Include(p => p.CreatedByUser)
                    .Include(p => p.AsignadoOU)
                    .Include(p => p.AsignadoUser)
                    .Include(p => p.NotaPlanificacion)
                    .Include(p => p.ComentarioEjecucion)
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == plan.InputEntityId);
                break;
            case RoPlanDeAccionTargetType.RoRiskMapEvaluation:
                eval = await cntx.RoRiskMapEvaluation
                    .Include(p => p.RiskNode)
                    .Include(x => x.CreatedByUser)
                    .Include(x => x.AsignadoOU)
                    .Include(x => x.AsignadoUser)
                    .Include(x => x.NotaPlanificacion)
                    .Include(x => x.ComentarioEvaluacion)
                    .Include(x => x.DetalleMitigacion)
                    .Include(x => x.DetalleControles)
                    .Include(x => x.DetalleRiesgoPorNoSegregacion)
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == plan.InputEntityId);
                break;
        }


        // The null checks keep RiskEvaluation or ControlEjecucion null instead of mapping a
        // missing entity. Efectividades always offers the three values "0", "1" and "2", each with
        // a localized name.
        return new RoPlanDeAccionEditDto
        {
            PlanDeAccion = ObjectMapper.Map<RoPlanDeAccionDto>(plan),
            RiskEvaluation = eval == null ? null : ObjectMapper.Map<RoRiskMapEvaluationDto>(eval),
            ControlEjecucion = ejec == null ? null : ObjectMapper.Map<RoControlEjecucionDto>(ejec),
            Efectividades = new[]
            {
                new NameValueDto(L("RoPlanDeAccion.Efectividad.0"), "0"),
                new NameValueDto(L("RoPlanDeAccion.Efectividad.1"), "1"),
                new NameValueDto(L("RoPlanDeAccion.Efectividad.2"), "2"),
            }
        };
    }

    /// <summary>
    /// This is a lighter load than GetPlanDeAccion. It skips the responsible user, the system logs
    /// and the source record, but keeps the same tenant check.
    /// </summary>
    [HttpGet]
    public async Task<RoPlanDeAccionDto> GetPlanDeAccionForView(string id)
    {
        var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
        var tenantId = GetCurrentTenantOrCrash();
        var plan = await cntx.RoPlanDeAccion
            .Include(p => p.ResponsibleOU)
            .Include(p => p.ExecutionComment)
            .Include(p => p.ExecutionUser)
            .Include(p => p.VerificationOpinion)
            .Include(p => p.VerificationUser)
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id);
        if (plan == null || plan.TenantId != tenantId)
        {
            throw new UserFriendlyException(L("RoPlanDeAccion.Msg.NotFound"));
        }

        return ObjectMapper.Map<RoPlanDeAccionDto>(plan);
    }

    [HttpPost]
    public async Task RegisterExecutionOfStep1(RoPlanDeAccionStep1EditInput input)
    {
        var tenantId = GetCurrentTenantOrCrash();
        // .Value throws if the session has no user id.
        var userId = AbpSession.UserId.Value;
        // Tenant and user come from the session, never from the input.
        await _roProcessService.ProcessPlanDeAccionStepAsync(tenantId, userId, input);
    }

    [HttpPost]
    public async Task RegisterExecutionOfStep2(RoPlanDeAccionStep2EditInput input)
    {
        var tenantId = GetCurrentTenantOrCrash();
        var userId = AbpSession.UserId.Value;
        // Step 2 goes through the same service call, and its input type decides which step is
        // processed.
        await _roProcessService.ProcessPlanDeAccionStepAsync(tenantId, userId, input);
    }
}
