/*
 * Serves a signed-in tenant user's pending work for three kinds of record: control executions,
 * action plans and risk map evaluations, plus a summary of how many of each are open. Each of the
 * three paged methods resolves the tenant and user, takes the ComplianceDbContext of the current
 * unit of work, and builds a no-tracking query of the tenant's records whose completion timestamp
 * is still null. It then narrows that query by the optional text, lateness and assignment filters,
 * counts it, orders and pages it, and maps the page to DTOs. GetPendingTasksListData reuses only
 * the base pending predicates, without any input filters.
 */
using System;

namespace Peltafen.Compliance.RoModule;

using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Abp.MultiTenancy;
using Abp.Authorization;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.EntityFrameworkCore.Uow;
using Abp.Timing;
using AutoMapper;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Dto;
using Abp.Linq.Extensions;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.RoModule.Parametrization;

/// <summary>
/// Only tenant-side callers holding the Ro.Tenant permission reach these methods, and each query
/// also filters on the current tenant id.
/// </summary>
[MultiTenancySide(MultiTenancySides.Tenant)]
[AbpAuthorize("Ro.Tenant")]
public class RoTasksApplicationService : RoApplicationServiceBase, IRoTasksApplicationService
{
  [HttpPost]
  public async Task<PagedResultDto<RoControlEjecucionDto>> GetPendingControlesEjecucion(RoPendingTasksListInput input)
  {
    var tenantId = GetCurrentTenantOrCrash();
    // Value throws InvalidOperationException when the session has no user, so the method fails
    // before any query runs.
    var userId = AbpSession.UserId.Value;

    var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

    // A control execution counts as pending while FechaEjecucionUtc is null. The Includes load the
    // control, assignees and planning note for the DTO mapping.
    var q = cntx.RoControlEjecucion
          .TagWith("Hint: OPTION (RECOMPILE)") // se agrega el HINT Option Recompile por la variabilidad de parametros que recibe buscar
          .AsNoTracking()
          .Include(p => p.Control)
          .Include(p => p.AsignadoOU)
          .Include(p => p.AsignadoUser)
          .Include(p => p.NotaPlanificacion)
          .Where(x => x.TenantId == tenantId && x.FechaEjecucionUtc == null);

    if (input.Filter.IsPresent())
    {
      q = q.Where(x => x.Control.Name.Contains(input.Filter));
    }

    if (input.PendingFilterOption == PendingElementFilterOptions.Late)
    {
      // Lateness is measured against the start of today, so an item due today is not late but one
      // due yesterday is. Items with no scheduled end date never match.
      q = q.Where(x => x.FechaFinalProgramada != null && x.FechaFinalProgramada < Clock.Now.Date);
    }

    if (input.UserFilterOption == UserFilterOptions.PendingWithRoleIdAssigned)
    {
      // The query is left unexecuted, so Contains below composes it into the same SQL as a
      // subquery instead of loading the ids first.
      var userOrganizationUnitIds = cntx.UserOrganizationUnits.AsNoTracking().Where(x => x.UserId == AbpSession.UserId).Select(x => x.OrganizationUnitId);
      // The null check drops executions with no assigned unit before Value is read. An execution
      // matches if it is assigned to any unit the user belongs to.
      q = q.Where(x => x.AsignadoOUId != null && userOrganizationUnitIds.Contains(x.AsignadoOUId.Value));
    }
    else if (input.UserFilterOption == UserFilterOptions.PendingWithUserIdAssigned)
    {
      q = q.Where(x => x.AsignadoUserId == userId);
    }


    // Counting before Skip/Take gives the total across all pages, which the client needs for
    // paging.
    var totalCount = await q.CountAsync();

    // Ordering must come before Skip/Take so each page is a slice of the name-sorted list. For
    // example, SkipCount 20 and MaxResultCount 10 return matches 21 to 30.
    q = q
        .OrderBy(x => x.Control.Name);

    var list = await q
        .Skip(input.SkipCount)
        .Take(input.MaxResultCount)
        .ToListAsync();
    var r = new PagedResultDto<RoControlEjecucionDto>(
        totalCount,
        ObjectMapper.Map<List<RoControlEjecucionDto>>(list)
    );

    return r;
  }

  [HttpPost]
  public async Task<PagedResultDto<RoPlanDeAccionDto>> GetPendingPlanesDeAccion(RoPendingTasksListInput input)
  {
    var tenantId = GetCurrentTenantOrCrash();
    var userId = AbpSession.UserId.Value;

    var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

    // An action plan stays pending until VerificationTime is set. The text filter and the sort
    // both use its Title.
    var q = cntx.RoPlanDeAccion
          .TagWith("Hint: OPTION (RECOMPILE)") // se agrega el HINT Option Recompile por la variabilidad de parametros que recibe buscar
          .AsNoTracking()
          .Include(p => p.ResponsibleOU)
          .Include(p => p.ResponsibleUser)
          .Where(x => x.TenantId == tenantId && x.VerificationTime == null);

    if (input.Filter.IsPresent())
    {
      q = q.Where(x => x.Title.Contains(input.Filter));
    }

    // filtrar por los planes de accion vencidos
    if (input.PendingFilterOption == PendingElementFilterOptions.Late)
    {
      // A plan is late when its estimated completion date is before today; plans without an
      // estimate are excluded.
      q = q.Where(x => x.EstimatedCompletionDate != null && x.EstimatedCompletionDate < Clock.Now.Date);
    }

    if (input.UserFilterOption == UserFilterOptions.PendingWithRoleIdAssigned)
    {
      var userOrganizationUnitIds = cntx.UserOrganizationUnits.AsNoTracking().Where(x => x.UserId == AbpSession.UserId).Select(x => x.OrganizationUnitId);
      // Plans match when their responsible unit is one of the user's organization units.
      q = q.Where(x => userOrganizationUnitIds.Contains(x.ResponsibleOUId));
    }
    else if (input.UserFilterOption == UserFilterOptions.PendingWithUserIdAssigned)
    {
      q = q.Where(x => x.ResponsibleUserId == userId);
    }

    var totalCount = await q.CountAsync();

    q = q
        .OrderBy(x => x.Title);

    var list = await q
        .Skip(input.SkipCount)
        .Take(input.MaxResultCount)
        .ToListAsync();
    var r = new PagedResultDto<RoPlanDeAccionDto>(
        totalCount,
        ObjectMapper.Map<List<RoPlanDeAccionDto>>(list)
    );

    return r;
  }

  [HttpPost]
  public async Task<PagedResultDto<RoRiskMapEvaluationDto>> GetPendingRiskMapEvaluations(RoPendingTasksListInput input)
  {
    var tenantId = GetCurrentTenantOrCrash();
    var userId = AbpSession.UserId.Value;

    var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

    // An evaluation is pending while FechaEvaluacionUtc is null. It is filtered and sorted by the
    // name of its risk node.
    var q = cntx.RoRiskMapEvaluation
          .TagWith("Hint: OPTION (RECOMPILE)") // se agrega el HINT Option Recompile por la variabilidad de parametros que recibe buscar
          .AsNoTracking()
          .Include(p => p.RiskNode)
          .Include(p => p.AsignadoOU)
          .Include(p => p.AsignadoUser)
          .Include(p => p.NotaPlanificacion)
          .Where(x => x.TenantId == tenantId && x.FechaEvaluacionUtc == null);

    if (input.Filter.IsPresent())
    {
      q = q.Where(x => x.RiskNode.Name.Contains(input.Filter));
    }

    if (input.PendingFilterOption == PendingElementFilterOptions.Late)
    {
      q = q.Where(x => x.FechaFinalProgramada != null && x.FechaFinalProgramada < Clock.Now.Date);
    }

    if (input.UserFilterOption == UserFilterOptions.PendingWithRoleIdAssigned)
    {
      var userOrganizationUnitIds = cntx.UserOrganizationUnits.AsNoTracking().Where(x => x.UserId == AbpSession.UserId).Select(x => x.OrganizationUnitId);
      q = q.Where(x => x.AsignadoOUId != null && userOrganizationUnitIds.Contains(x.AsignadoOUId.Value));
    }
    else if (input.UserFilterOption == UserFilterOptions.PendingWithUserIdAssigned)
    {
      q = q.Where(x => x.AsignadoUserId == userId);
    }

    var totalCount = await q.CountAsync();

    q = q
        .OrderBy(x => x.RiskNode.Name);

    var list = await q
        .Skip(input.SkipCount)
        .Take(input.MaxResultCount)
        .ToListAsync();
    var r = new PagedResultDto<RoRiskMapEvaluationDto>(
        totalCount,
        ObjectMapper.Map<List<RoRiskMapEvaluationDto>>(list)
    );

    return r;
  }

  [HttpGet]
  public async Task<RoPendingTasksListOutput> GetPendingTasksListData()
  {
    var tenantId = GetCurrentTenantOrCrash();

    var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

    // These counts apply no text, lateness or assignment filter, so they can exceed the totals
    // returned by a user-filtered paged call. The three queries run one after another on the same
    // context.
    var PendingControlListCount = await cntx.RoControlEjecucion.CountAsync(x => x.TenantId == tenantId && x.FechaEjecucionUtc == null);
    var PendingPlanDeAccionListCount = await cntx.RoPlanDeAccion.CountAsync(x => x.TenantId == tenantId && x.VerificationTime == null);
    var PendingRiskMapEvaluationCount = await cntx.RoRiskMapEvaluation.CountAsync(x => x.TenantId == tenantId && x.FechaEvaluacionUtc == null);

    var output = new RoPendingTasksListOutput(PendingControlListCount, PendingPlanDeAccionListCount, PendingRiskMapEvaluationCount);
    return output;
  }
}
