/*
 * Tenant-side service for CVA operations that deletes operations into an archive table, fetches a
 * single operation and lists operations with filter options. Every method takes the DbContext from
 * the current unit of work and scopes rows by the tenant id returned from GetCurrentTenantOrCrash.
 * A delete handles each requested root operation by first deleting the operations expanded from it
 * and then the root itself. Each of those goes through DeleteOperacionImplAsync, which writes the
 * archive copy, removes the row, saves, and recomputes the accumulators the row fed. The list
 * method also returns the tenant's used operation types and products, for building filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using AutoMapper;
using Abp.AutoMapper;
using Abp.Authorization;
using Abp.Timing;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Runtime.Caching;
using Abp.Application.Services.Dto;
using Abp.EntityFrameworkCore.Uow;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Abp.UI;
using Abp.MultiTenancy;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Universal;
using Peltafen.Compliance.SosModule.Alerts;

namespace Peltafen.Compliance.SosModule.Cva
{
    /// <summary>
    /// Every endpoint needs the "Sos.Tenant" permission and a tenant context; deletion adds its own
    /// stricter permission.
    /// </summary>
    [AbpAuthorize("Sos.Tenant")]
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SosCvaApplicationService : SosApplicationServiceBase, ISosCvaApplicationSevice
    {
        /// <summary>
        /// Used only during deletion, to recompute each accumulator named in a deleted operation's
        /// AcumulatorInfo.
        /// </summary>
        private readonly CvaAcumulatorService _acumulatorService;

        public SosCvaApplicationService(CvaAcumulatorService acumulatorService)
        {
            _acumulatorService = acumulatorService;
        }

        [HttpPost, AbpAuthorize("Sos.Tenant.Management.OperationDeletion")]
        public async Task DeleteOperacion(DeleteOperacionEditInput input)
        {
            // An empty id list returns before any tenant check or database access.
            if (input.OperationIds.Length == 0)
                return;

            var tenantId = GetCurrentTenantOrCrash();
            var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

            // Ids are handled in array order, and each deletion saves as it goes, so an exception
            // on a later id stops the loop after earlier ids have already reached SaveChanges.
            for (int i = 0; i < input.OperationIds.Length; i++)
            {
                var operationId = input.OperationIds[i];
                // The tenant filter here means an id belonging to another tenant gets the same
                // NotFound message as a missing one.
                var operacion = await cntx.SosCvaOperacion
                    .FirstOrDefaultAsync(x => x.Id == operationId && x.TenantId == tenantId);

                if (operacion == null)
                {
                    throw new UserFriendlyException(L("SosCvaOperacion.Msg.NotFound"));
                }
                // Only root operations (Expansion 0) can be deleted directly; expanded operations
                // are removed together with their root.
                if (operacion.Expansion != 0)
                {
                    throw new UserFriendlyException(L("SosCvaOperacion.Msg.DeleteConstrained.InvalidOp"));
                }

                // Loads every operation whose ExpansionFromId points at this root.
                var expanded = await cntx.SosCvaOperacion
                    .Where(x => x.ExpansionFromId == operacion.Id)
                    .ToListAsync();

                try
                {
                    // Children go from highest Expansion to lowest, for example 3, then 2, then 1,
                    // and the root is removed last.
                    foreach (var op in expanded.OrderByDescending(x => x.Expansion))
                    {
                        await DeleteOperacionImplAsync(cntx, tenantId, input.Reason, op);
                    }
                    await DeleteOperacionImplAsync(cntx, tenantId, input.Reason, operacion);
                }
                catch (DbUpdateException e)
                {
                    // A database constraint violation becomes a localized user message; any other
                    // update error is rethrown unchanged.
                    if (e.IsConstraintException())
                    {
                        throw new UserFriendlyException(L("SosCvaOperacion.Val.DeleteConstrained"));
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Archives one operation and deletes it, then refreshes the accumulators it contributed
        /// to. The caller must already have checked the tenant.
        /// </summary>
        private async Task DeleteOperacionImplAsync(ComplianceDbContext cntx, int tenantId, string reason, SosCvaOperacion op)
        {
            // The archive row keeps the operation's own Id and copies all of its fields, adding
            // deletion time, user and reason. AbpSession.UserId.Value throws
            // InvalidOperationException when no user is logged in.
            var operacionDeletion = new SosCvaOperacionDeletion
            {
                Id = op.Id,
                TenantId = op.TenantId,
                EsManual = op.EsManual,
                Expansion = op.Expansion,
                ExpansionFromId = op.ExpansionFromId,
                ExpansionConfig = op.ExpansionConfig,
                AcumulatorInfo = op.AcumulatorInfo,
                AlertConfigurations = op.AlertConfigurations,
                OperacionNro = op.OperacionNro,
                OperacionTipoId = op.OperacionTipoId,
                FechaOperacion = op.FechaOperacion,
                FechaInformacion = op.FechaInformacion,
                PersonId = op.PersonId,
                CuentaId = op.CuentaId,
                ProductoId = op.ProductoId,
                OrigenFondosId = op.OrigenFondosId,
                ModalidadPagoId = op.ModalidadPagoId,
                CanalOperacionId = op.CanalOperacionId,
                MonedaOperacionId = op.MonedaOperacionId,
                MontoMonedaOperacion = op.MontoMonedaOperacion,
                MontoMonedaLocal = op.MontoMonedaLocal,
                Coeficiente = op.Coeficiente,
                EmpresaTransaccionId = op.EmpresaTransaccionId,
                SucursalTransaccionId = op.SucursalTransaccionId,
                IdentificacionConcesionarioId = op.IdentificacionConcesionarioId,
                ProvinciaConcesionarioId = op.ProvinciaConcesionarioId,
                VehiculoTipoId = op.VehiculoTipoId,
                VehiculoModelo = op.VehiculoModelo,
                VehiculoVersion = op.VehiculoVersion,
                BusinessRulesIdentfier = op.BusinessRulesIdentfier,
                SkipBusinessRules0 = op.SkipBusinessRules0,
                BusinessRules0 = op.BusinessRules0,
                BusinessRules1 = op.BusinessRules1,
                CreatorUserId = op.CreatorUserId,
                CreationTime = op.CreationTime,
                DeletedOnUtc = Clock.Now.Truncate(),
                DeletedByUserId = AbpSession.UserId.Value,
                DeletionReason = reason,
            };

            // The archive insert and the removal are staged together, so a single SaveChanges
            // writes both.
            cntx.SosCvaOperacionDeletion.Add(operacionDeletion);
            cntx.SosCvaOperacion.Remove(op);
            CurrentUnitOfWork.SaveChanges();

            // The recompute runs only after the removal has been saved, so it sees the data
            // without this operation. An absent AcumulatorInfo skips it entirely.
            if (operacionDeletion.AcumulatorInfo.IsPresent())
            {
                var infos = operacionDeletion.AcumulatorInfo.DeserializeFromJson<SosAcumulatorRefCollection>();
                foreach (var info in infos)
                {
                    await _acumulatorService.RecomputeRegisteredAcumulatorAsync(tenantId, info.AcumulatorId);
                }
            }

            // Persists any changes the accumulator recomputation staged in the shared context.
            CurrentUnitOfWork.SaveChanges();
        }

        [HttpGet]
        public async Task<SosCvaOperacionDto> GetOperacion(string operacionId)
        {
            var tenantId = GetCurrentTenantOrCrash();
            var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();
            // The lookup is by id alone and the tenant is checked afterwards; a row from another
            // tenant is reported as not found, like a missing one.
            var entity = await cntx.SosCvaOperacion
                .AsNoTracking()
                .Include(p => p.OperacionTipo)
                .Include(p => p.Person)
                .Include(p => p.Producto)
                .FirstOrDefaultAsync(x => x.Id == operacionId);
            if (entity == null || entity.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("SosCvaOperacion.Msg.NotFound"));
            }
            var operacionDto = ObjectMapper.Map<SosCvaOperacionDto>(entity);
            return operacionDto;
        }

        [HttpPost]
        public async Task<SosCvaOperacionListOutput> GetOperacionesForList(SosCvaOperacionListInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

            // Distinct operation-type ids across all of the tenant's operations, not only those
            // matching the input filters, resolved below into descriptives sorted by description.
            var optypeids = await cntx.SosCvaOperacion.AsNoTracking()
                .Where(x => x.TenantId == tenantId)
                .Select(x => x.OperacionTipoId)
                .Distinct()
                .ToArrayAsync();

            var operacionTipos = await cntx.Descriptives.AsNoTracking()
                .Where(x => x.TenantId == tenantId && optypeids.Contains(x.Id))
                .OrderBy(x => x.Description)
                .ToArrayAsync();

            // Operations with no product are left out, so only real product ids are looked up.
            var productids = await cntx.SosCvaOperacion.AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.ProductoId != null)
                .Select(x => x.ProductoId)
                .Distinct()
                .ToArrayAsync();

            var productos = await cntx.Descriptives.AsNoTracking()
                .Where(x => x.TenantId == tenantId && productids.Contains(x.Id))
                .OrderBy(x => x.Description)
                .ToArrayAsync();

            IQueryable<SosCvaOperacionListView> baseQuery;
            // A positive AlertId limits the list to operations linked to that alert through
            // SosAlertOriginOperation rows of kind "CvaOperacion".
            if (input.AlertId > 0) // historial de operaciones asociadas a una alerta
            {
                // The date filter applies only when both From and To are set, and both ends are
                // inclusive. OperacionNro matches as a substring, an empty type or product array
                // adds no filter, and NotExpandedOnly keeps only roots.
                baseQuery = cntx.Set<SosCvaOperacionListView>()
                    .TagWith("Hint: OPTION (RECOMPILE)")
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId)
                    .Where(x => cntx.SosAlertOriginOperation
                        .Where(y => y.TenantId == tenantId && y.AlertId == input.AlertId && y.OperationKind == "CvaOperacion")
                        .Select(y => y.OperationId)
                        .Contains(x.Id))
                    .WhereIf(input.From != null && input.To != null, x => x.FechaOperacion >= input.From && x.FechaOperacion <= input.To)
                    .WhereIf(input.OperacionNro.IsPresent(), x => x.OperacionNro.Contains(input.OperacionNro))
                    .WhereIf((input.OperacionTipoIds.Length > 0), x => input.OperacionTipoIds.Contains(x.OperacionTipoId))
                    .WhereIf((input.ProductoIds.Length > 0), x => (x.ProductoId != null) && input.ProductoIds.Contains(x.ProductoId.Value))
                    .WhereIf(input.NotExpandedOnly, x => x.Expansion == 0);
            }
            else
            {
                // Same filters as the alert branch, without the alert restriction.
                baseQuery = cntx.Set<SosCvaOperacionListView>()
                    .TagWith("Hint: OPTION (RECOMPILE)")
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId)
                    .WhereIf(input.From != null && input.To != null, x => x.FechaOperacion >= input.From && x.FechaOperacion <= input.To)
                    .WhereIf(input.OperacionNro.IsPresent(), x => x.OperacionNro.Contains(input.OperacionNro))
                    .WhereIf((input.OperacionTipoIds.Length > 0), x => input.OperacionTipoIds.Contains(x.OperacionTipoId))
                    .WhereIf((input.ProductoIds.Length > 0), x => (x.ProductoId != null) && input.ProductoIds.Contains(x.ProductoId.Value))
                    .WhereIf(input.NotExpandedOnly, x => x.Expansion == 0);
            }

            // The count runs on the filtered query before paging, so it is the total across all
            // pages.
            var totalCount = await baseQuery.CountAsync();
            // Ordered by FechaOperacion ascending before PageBy applies the input's skip and take;
            // for example, SkipCount 20 with MaxResultCount 10 returns rows 21 to 30.
            var threads = await baseQuery.OrderBy(x => x.FechaOperacion).PageBy(input).ToListAsync();

            // The option lists are mapped to DescriptiveDto arrays alongside the page, so the
            // caller gets the results and its filter choices in one response.
            return new SosCvaOperacionListOutput
            {
                Operations = new PagedResultDto<SosCvaOperacionListView>(totalCount, threads),
                OperacionTipoIds = ObjectMapper.Map<DescriptiveDto[]>(operacionTipos),
                ProductoIds = ObjectMapper.Map<DescriptiveDto[]>(productos),
            };
        }
    }
}
