/*
 * Serves a tenant's PSP operations in three ways: it deletes them by archiving each row into a
 * deletion table, it fetches a single operation with its type, person, account and product, and it
 * lists operations with filters and paging alongside lookup lists of operation types and products.
 * Each method resolves the tenant through GetCurrentTenantOrCrash and takes the DbContext from the
 * current unit of work. A deletion removes the children expanded from an operation first, highest
 * Expansion first, and the parent last. After each removal it recomputes the accumulators the
 * deleted row referenced.
 */
using Abp.Authorization;
using Abp.EntityFrameworkCore.Uow;
using Abp.Extensions;
using Abp.MultiTenancy;
using Abp.Timing;
using Abp.Application.Services.Dto;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using Abp.AutoMapper;
using Abp.UI;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.SosModule.Psp;
using Peltafen.Compliance.SosModule.Alerts;
using Peltafen.Compliance.SosModule.Universal;
using System.Linq;
using System.Threading.Tasks;

namespace Peltafen.Compliance.SosModule.Psp
{
    /// <summary>
    /// Every method requires the tenant side and the Sos.Tenant permission; individual methods can
    /// demand a further permission on top of these.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize("Sos.Tenant")]
    public class SosPspApplicationService : SosApplicationServiceBase, ISosPspApplicationService
    {
        /// <summary>
        /// Recomputes each accumulator listed in a deleted operation's AcumulatorInfo once that
        /// operation has been removed.
        /// </summary>
        private readonly PspAcumulatorService _acumulatorService;

        public SosPspApplicationService(PspAcumulatorService acumulatorService)
        {
            _acumulatorService = acumulatorService;
        }

        /// <summary>
        /// Needs the operation-deletion permission in addition to the class-level one.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Sos.Tenant.Management.OperationDeletion")]
        public async Task DeleteOperacion(DeleteOperacionEditInput input)
        {
            // An empty id array is a no-op: nothing is read, saved or recomputed.
            if (input.OperationIds.Length == 0)
                return;

            var tenantId = GetCurrentTenantOrCrash();
            var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

            // Ids are handled one at a time, and an exception on one id stops the loop. Ids
            // handled before it have already had SaveChanges called for their rows.
            for (int i = 0; i < input.OperationIds.Length; ++i)
            {
                var operationId = input.OperationIds[i];

                // Filtering by tenant means an id that belongs to another tenant is reported as
                // not found rather than deleted.
                var operacion = await cntx.SosPspOperacion.FirstOrDefaultAsync(x => x.Id == operationId && x.TenantId == tenantId);
                if (operacion is null)
                {
                    throw new UserFriendlyException(L("SosPspOperacion.Msg.NotFound"));
                }

                // Only root operations (Expansion 0) can be deleted directly; expanded rows go
                // only as children of their root.
                if (operacion.Expansion != 0)
                {
                    throw new UserFriendlyException(L("SosPspOperacion.Msg.DeleteConstrained.InvalidOp"));
                }

                // Selects the rows whose ExpansionFromId points at this root; these are deleted
                // together with it.
                var operacionExpancions = await cntx.SosPspOperacion.Where(x => x.ExpansionFromId == operacion.Id).ToListAsync();

                try
                {
                    // Children go in descending Expansion order, for example 2, then 1, and the
                    // root at Expansion 0 goes last. This removes the root only after every row
                    // that points at it.
                    foreach (var child in operacionExpancions.OrderByDescending(x => x.Expansion))
                    {
                        await DeleteOperacionImplAsync(cntx, tenantId, input.Reason, child);
                    }

                    await DeleteOperacionImplAsync(cntx, tenantId, input.Reason, operacion);
                }
                catch (DbUpdateException xcp)
                {
                    if (xcp.IsConstraintException())
                    {
                        throw new UserFriendlyException(L("SosPspOperacion.Val.DeleteConstrained"));
                    }
                    xcp.ReThrow();
                }
            }
        }

        /// <summary>
        /// Archives op as a SosPspOperacionDeletion that copies its fields and adds the deletion
        /// time, user and reason. It then removes op, saves, and recomputes the accumulators that
        /// op referenced.
        /// </summary>
        private async Task DeleteOperacionImplAsync(ComplianceDbContext cntx, int tenantId, string reason, SosPspOperacion op)
        {
            // The archive keeps the original Id, so a deleted operation can still be matched by
            // its old id. DeletedByUserId reads the session UserId with .Value, which requires a
            // logged-in user.
            var deleted = new SosPspOperacionDeletion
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
                ModalidadPagoId = op.ModalidadPagoId,
                CanalOperacionId = op.CanalOperacionId,
                ActividadPersonaId = op.ActividadPersonaId,
                MonedaOperacionId = op.MonedaOperacionId,
                MontoMonedaOperacion = op.MontoMonedaOperacion,
                MontoMonedaLocal = op.MontoMonedaLocal,
                Coeficiente = op.Coeficiente,
                EmpresaTransaccionId = op.EmpresaTransaccionId,
                SucursalTransaccionId = op.SucursalTransaccionId,
                TarjetaNro = op.TarjetaNro,
                PaisOrigenId = op.PaisOrigenId,
                PaisDestinoId = op.PaisDestinoId,
                IdTributariaOrigen = op.IdTributariaOrigen,
                IdTributariaDestino = op.IdTributariaDestino,
                CbuOrigen = op.CbuOrigen,
                CbuDestino = op.CbuDestino,
                TipoCbuOrigenId = op.TipoCbuOrigenId,
                TipoCbuDestinoId = op.TipoCbuDestinoId,
                BusinessRulesIdentfier = op.BusinessRulesIdentfier,
                SkipBusinessRules0 = op.SkipBusinessRules0,
                BusinessRules0 = op.BusinessRules0,
                BusinessRules1 = op.BusinessRules1,

                CreationTime = op.CreationTime,
                CreatorUserId = op.CreatorUserId,

                DeletedOnUtc = Clock.Now.Truncate(),
                DeletedByUserId = AbpSession.UserId!.Value,
                DeletionReason = reason
            };

            cntx.SosPspOperacionDeletion.Add(deleted);
            cntx.SosPspOperacion.Remove(op);
            // The removal is saved before any recomputation starts, so the stored data no longer
            // holds this operation when the accumulators are rebuilt.
            CurrentUnitOfWork.SaveChanges();

            // An empty AcumulatorInfo skips recomputation entirely. Otherwise each accumulator id
            // in the JSON collection is recomputed for this tenant.
            if (deleted.AcumulatorInfo.IsPresent())
            {
                var acumulatorsInfo = deleted.AcumulatorInfo.DeserializeFromJson<SosAcumulatorRefCollection>();
                foreach (var acum in acumulatorsInfo!)
                {
                    await _acumulatorService.RecomputeRegisteredAcumulatorAsync(tenantId, acum.AcumulatorId);
                }
            }
            // Saves whatever the recomputations left pending in the shared context.
            CurrentUnitOfWork.SaveChanges();
        }

        [HttpGet]
        public async Task<SosPspOperacionDto> GetOperacion(string operacionId)
        {
            var tenantId = GetCurrentTenantOrCrash();
            var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

            // This is a read-only query; the Includes load the related rows that the DTO mapping
            // draws on.
            var op = await cntx.SosPspOperacion.AsNoTracking()
                .Include(p => p.OperacionTipo)
                .Include(p => p.Person)
                .Include(p => p.Cuenta)
                .Include(p => p.Producto)
                .FirstOrDefaultAsync(x => x.Id == operacionId && x.TenantId == tenantId);
            if (op is null)
            {
                throw new UserFriendlyException(L("SosPspOperacion.Msg.NotFound"));
            }

            return ObjectMapper.Map<SosPspOperacionDto>(op);
        }

        [HttpPost]
        public async Task<SosPspOperacionListOutput> GetOperacionesForList(SosPspOperacionListInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

            // The filter options come from the distinct operation types across all of the tenant's
            // operations, not just the filtered page. They are then resolved to descriptive rows
            // sorted by description.
            long[] optypeids = await cntx.SosPspOperacion.AsNoTracking()
                .Where(x => x.TenantId == tenantId)
                .Select(x => x.OperacionTipoId).Distinct() // Only ids
                .ToArrayAsync();
            var optypes = await cntx.Descriptives.AsNoTracking()
                .Where(x => x.TenantId == tenantId && optypeids.Contains(x.Id))
                .OrderBy(x => x.Description) // Sorted by description
                .ToArrayAsync();

            // Same as for operation types, but operations without a product are excluded so no
            // null id reaches the lookup.
            long?[] productids = await cntx.SosPspOperacion.AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.ProductoId.HasValue)
                .Select(x => x.ProductoId).Distinct() // Only ids
                .ToArrayAsync();
            var products = await cntx.Descriptives.AsNoTracking()
                .Where(x => x.TenantId == tenantId && productids.Contains(x.Id))
                .OrderBy(x => x.Description) // Sorted by description
                .ToArrayAsync();

            IQueryable<SosPspOperacionListView> operations;

            // A positive AlertId limits the list to operations recorded as origins of that alert
            // with kind "PspOperacion". A null or non-positive AlertId lists all of the tenant's
            // operations.
            if (input.AlertId is not null && input.AlertId > 0)
            {
                // origins is not materialized, so it is composed into the main query as a
                // subquery.
                var origins = cntx.SosAlertOriginOperation
                    .Where(x => x.TenantId == tenantId &&
                                x.AlertId == input.AlertId && x.OperationKind == "PspOperacion")
                        .Select(y => y.OperationId);

                // The date range applies only when both From and To are set; a single bound is
                // ignored. Empty OperacionTipoIds or ProductoIds arrays add no filter.
                operations = cntx.Set<SosPspOperacionListView>().TagWith("Hint: OPTION (RECOMPILE)")
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId)
                    .Where(x => origins.Contains(x.Id))
                    .WhereIf(input.From.HasValue && input.To.HasValue, x => x.FechaOperacion >= input.From && x.FechaOperacion <= input.To)
                    .WhereIf(input.OperacionNro.IsPresent(), x => x.OperacionNro.Contains(input.OperacionNro))
                    .WhereIf(input.OperacionTipoIds.Length != 0, x => input.OperacionTipoIds.Contains(x.OperacionTipoId))
                    .WhereIf(input.ProductoIds.Length != 0, x => x.ProductoId.HasValue && input.ProductoIds.Contains(x.ProductoId.Value))
                    .WhereIf(input.NotExpandedOnly, x => x.Expansion == 0);
            }
            else
            {
                // Applies the same filters as the alert branch without the origin restriction, so
                // any change to the filters has to be made in both branches.
                operations = cntx.Set<SosPspOperacionListView>().TagWith("Hint: OPTION (RECOMPILE)")
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId)
                    .WhereIf(input.From.HasValue && input.To.HasValue, x => x.FechaOperacion >= input.From && x.FechaOperacion <= input.To)
                    .WhereIf(input.OperacionNro.IsPresent(), x => x.OperacionNro.Contains(input.OperacionNro))
                    .WhereIf(input.OperacionTipoIds.Length != 0, x => input.OperacionTipoIds.Contains(x.OperacionTipoId))
                    .WhereIf(input.ProductoIds.Length != 0, x => x.ProductoId.HasValue && input.ProductoIds.Contains(x.ProductoId.Value))
                    .WhereIf(input.NotExpandedOnly, x => x.Expansion == 0);
            }

            // The count runs on the filtered query before paging, so total is every match. For
            // example, 53 matches with a page size of 10 and skip 50 give total 53 and 3 rows.
            var total = await operations.CountAsync();

            // Rows are ordered by FechaOperacion before PageBy applies the input's skip and size.
            // OperacionTipoIds and ProductoIds carry the mapped descriptive entries, not bare ids.
            var result = new SosPspOperacionListOutput
            {
                Operations = new PagedResultDto<SosPspOperacionListView>(
                    total,
                    await operations.OrderBy(x => x.FechaOperacion).PageBy(input).ToListAsync()),
                OperacionTipoIds = ObjectMapper.Map<DescriptiveDto[]>(optypes),
                ProductoIds = ObjectMapper.Map<DescriptiveDto[]>(products)
            };

            return result;
        }
    }
}
