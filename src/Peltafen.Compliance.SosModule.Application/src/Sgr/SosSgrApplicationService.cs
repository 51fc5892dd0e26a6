/*
 * Deletes, reads and lists SGR operations for the current tenant, using the DbContext of the
 * ambient unit of work. Deleting archives each operation into a deletion table and then recomputes
 * every accumulator it references. Each requested id is handled in order: its expansions go first,
 * highest Expansion value first, then the original, with a save after each. Listing filters a
 * view, optionally down to the operations behind one alert, and pages it. It also returns the
 * operation types and products present for the tenant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.SosModule.Alerts;
using Peltafen.Compliance.SosModule.Universal;
using Abp.Timing;
using Abp.EntityFrameworkCore.Uow;

namespace Peltafen.Compliance.SosModule.Sgr
{

    /// <summary>
    /// Only tenant users with the "Sos.Tenant" permission reach these methods; deletion also needs
    /// its own permission.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize("Sos.Tenant")]
    public class SosSgrApplicationService : SosApplicationServiceBase, ISosSgrApplicationService
    {
        /// <summary>
        /// Used only after a deletion, to recompute the accumulators the deleted operation was
        /// registered in.
        /// </summary>
        private readonly SgrAcumulatorService _acumulatorService;

        public SosSgrApplicationService(
            SgrAcumulatorService acumulatorService
            )
        {
            _acumulatorService = acumulatorService;
        }

        [HttpPost]
        [AbpAuthorize("Sos.Tenant.Management.OperationDeletion")]
        public async Task DeleteOperacion(DeleteOperacionEditInput input)
        {

            // An empty id list returns before the tenant is resolved or the database is touched.
            if (input.OperationIds.Length == 0)
                return;

            var tenantId = GetCurrentTenantOrCrash();

            var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

            // Ids are processed in input order, and the first id that is not found or is itself an
            // expansion stops the loop with an exception.
            for (var i = 0; i < input.OperationIds.Length; i++)
            {
                var operationId = input.OperationIds[i];

                var operacion = await cntx.SosSgrOperacion.FirstOrDefaultAsync(x => x.Id == operationId && x.TenantId == tenantId);

                if (operacion == null)
                    throw new UserFriendlyException(L("SosSgrOperacion.Msg.NotFound"));

                // Only originals (Expansion 0) can be deleted directly; expansion rows are removed
                // only through the operation they were expanded from.
                if (operacion.Expansion != 0)
                    throw new UserFriendlyException(L("SosSgrOperacion.Msg.DeleteConstrained.InvalidOp"));

                var expansions = await cntx.SosSgrOperacion.Where(x => x.ExpansionFromId == operacion.Id)
                    .ToListAsync();

                try
                {
                    // Expansions are deleted from the highest Expansion value down, so with
                    // expansions 3, 2 and 1 the order is 3, 2, 1, and the original 0 goes last.
                    foreach (var exp in expansions.OrderByDescending(x => x.Expansion))
                    {
                        await DeleteOperacionImplAsync(cntx, tenantId, input.Reason, exp);
                    }

                    await DeleteOperacionImplAsync(cntx, tenantId, input.Reason, operacion);
                }
                catch (DbUpdateException ex)
                {
                    // A constraint violation reported while saving becomes a localized user
                    // message; any other database error is rethrown unchanged.
                    if (ex.IsConstraintException())
                        throw new UserFriendlyException(L("SosSgrOperacion.Val.DeleteConstrained"));

                    throw;
                }
            }
        }

        /// <summary>
        /// Archives one operation into SosSgrOperacionDeletion under the same Id, removes the
        /// original, saves, and then recomputes each accumulator listed in its AcumulatorInfo JSON.
        /// </summary>
        private async Task DeleteOperacionImplAsync(
            ComplianceDbContext cntx,
            int tenantId,
            string reason,
            SosSgrOperacion op)
        {
            // The snapshot keeps every business field plus creation audit data, and it adds who
            // deleted the row, when and why. AbpSession.UserId!.Value throws if no user is logged
            // in.
            var opDeletion = new SosSgrOperacionDeletion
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
                OficialCuentaUserId = op.OficialCuentaUserId,
                MonedaOperacionId = op.MonedaOperacionId,
                MontoMonedaOperacion = op.MontoMonedaOperacion,
                MontoMonedaLocal = op.MontoMonedaLocal,
                Coeficiente = op.Coeficiente,
                EmpresaTransaccionId = op.EmpresaTransaccionId,
                SucursalTransaccionId = op.SucursalTransaccionId,
                BusinessRulesIdentfier = op.BusinessRulesIdentfier,
                SkipBusinessRules0=op.SkipBusinessRules0,
                BusinessRules0 = op.BusinessRules0,
                BusinessRules1 = op.BusinessRules1,
                CreatedByUserId = op.CreatorUserId,
                CreatedOnUtc = op.CreationTime,
                DeletedOnUtc = Clock.Now.Truncate(),
                DeletedByUserId = AbpSession.UserId!.Value,
                DeletionReason = reason
            };

            cntx.SosSgrOperacionDeletion.Add(opDeletion);
            cntx.SosSgrOperacion.Remove(op);

            // The archive insert and the removal are written before any accumulator is recomputed.
            CurrentUnitOfWork.SaveChanges();

            // Operations without AcumulatorInfo text skip recomputation entirely.
            if (opDeletion.AcumulatorInfo.IsPresent())
            {
                var acumulatorInfo = opDeletion.AcumulatorInfo!.DeserializeFromJson<SosAcumulatorRefCollection>();

                foreach (var acumulatorRef in acumulatorInfo)
                {
                    await _acumulatorService.RecomputeRegisteredAcumulatorAsync(tenantId,
                        acumulatorRef.AcumulatorId);
                }
            }

            // Persists any changes tracked in the current unit of work during the recomputations.
            CurrentUnitOfWork.SaveChanges();
        }

        [HttpGet]
        public async Task<SosSgrOperacionDto> GetOperacion(string operacionId)
        {
            var tenantId = GetCurrentTenantOrCrash();

            var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

            // Read-only load that includes the type, person, account and product navigations
            // needed for the DTO mapping. An id that belongs to another tenant is reported as not
            // found.
            var operacion = await cntx.SosSgrOperacion.AsNoTracking()
                .Include(p => p.OperacionTipo)
                .Include(p => p.Person)
                .Include(p => p.Cuenta)
                .Include(p => p.Producto)
                .FirstOrDefaultAsync(x => x.Id == operacionId && x.TenantId == tenantId);

            if (operacion == null)
                throw new UserFriendlyException(L("SosSgrOperacion.Msg.NotFound"));

            return ObjectMapper.Map<SosSgrOperacionDto>(operacion);
        }

        [HttpPost]
        public async Task<SosSgrOperacionListOutput> GetOperacionesForList(SosSgrOperacionListInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

            // The type options come from all of the tenant's operations, not only the filtered
            // ones. They are resolved to descriptives and sorted by description.
            var optypeids = await cntx.SosSgrOperacion.AsNoTracking()
                .Where(x => x.TenantId == tenantId)
                .Select(x => x.OperacionTipoId).Distinct()
                .ToArrayAsync();

            var optypes = await cntx.Descriptives.AsNoTracking()
                .Where(x => x.TenantId == tenantId && optypeids.Contains(x.Id))
                .OrderBy(x => x.Description)
                .ToArrayAsync();
                
            // Same as above for products, skipping operations that have no product.
            var productids = await cntx.SosSgrOperacion.AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.ProductoId.HasValue)
                .Select(x => x.ProductoId).Distinct()
                .ToArrayAsync();

            var products = await cntx.Descriptives.AsNoTracking()
                .Where(x => x.TenantId == tenantId && productids.Contains(x.Id))
                .OrderBy(x => x.Description)
                .ToArrayAsync();

            IQueryable<SosSgrOperacionListView> query;

            // A positive AlertId limits the list to operations recorded as origins of that alert
            // with kind "SgrOperacion". Otherwise all of the tenant's operations are candidates,
            // and both branches apply the same filters.
            if (input.AlertId > 0)
            {
                // TagWith writes this text as a comment into the generated SQL.
                var operationIdQuery = cntx.Set<SosSgrOperacionListView>().TagWith("Hint: OPTION (RECOMPILE)").AsNoTracking().Where(x => x.TenantId == tenantId);
                
                operationIdQuery = operationIdQuery.Where(
                    x =>
                        cntx.SosAlertOriginOperation.Where(y => 
                                y.TenantId == tenantId && 
                                y.AlertId == input.AlertId &&
                                y.OperationKind == "SgrOperacion"
                            )
                            .Select(y => y.OperationId)
                            .Contains(x.Id)
                );
                
                // The date range applies only when both From and To are set, inclusive at both
                // ends; a single bound is ignored. OperacionNro matches as a substring.
                // NotExpandedOnly keeps only originals.
                query = operationIdQuery
                    .WhereIf(input.From != null && input.To != null, (x) => x.FechaOperacion >= input.From && x.FechaOperacion <= input.To)
                    .WhereIf(input.OperacionNro.IsPresent(), (x) => x.OperacionNro!.Contains(input.OperacionNro!))
                    .WhereIf(input.OperacionTipoIds.Length > 0, x => input.OperacionTipoIds.Contains(x.OperacionTipoId!))
                    .WhereIf(input.ProductoIds.Length > 0 , x => x.ProductoId.HasValue && input.ProductoIds.Contains(x.ProductoId!.Value))
                    .WhereIf(input.NotExpandedOnly, (x) => x.Expansion == 0)
                    ;
            }
            else
            {
                // Same base view and tag as the alert branch, without the alert restriction.
                var clientIdQuery = cntx.Set<SosSgrOperacionListView>().TagWith("Hint: OPTION (RECOMPILE)").AsNoTracking().Where(x => x.TenantId == tenantId);
                
                query = clientIdQuery
                    .WhereIf(input.From != null && input.To != null, (x) => x.FechaOperacion >= input.From && x.FechaOperacion <= input.To)
                    .WhereIf(input.OperacionNro.IsPresent(), (x) => x.OperacionNro!.Contains(input.OperacionNro!))
                    .WhereIf(input.OperacionTipoIds.Length > 0, x => input.OperacionTipoIds.Contains(x.OperacionTipoId!))
                    .WhereIf(input.ProductoIds.Length > 0 , x => x.ProductoId.HasValue && input.ProductoIds.Contains(x.ProductoId!.Value))
                    .WhereIf(input.NotExpandedOnly, (x) => x.Expansion == 0)
                    ;
            }
            
            // The total is counted over the filtered query before paging, so it reflects every
            // match.
            var count = await query.CountAsync();

            // Ordering by FechaOperacion gives paging a fixed sequence. With SkipCount 20 and
            // MaxResultCount 10, rows 21 to 30 are returned.
            var data = await query.OrderBy(x => x.FechaOperacion)
                .PageBy(input)
                .ToListAsync();

            // The option lists are returned alongside the page so a caller can build the type and
            // product filters.
            return new SosSgrOperacionListOutput
            {
                Operations = new PagedResultDto<SosSgrOperacionListView>(count, data),
                OperacionTipoIds = ObjectMapper.Map<DescriptiveDto[]>(optypes),
                ProductoIds = ObjectMapper.Map<DescriptiveDto[]>(products)
            };
        }
        
    }
}
