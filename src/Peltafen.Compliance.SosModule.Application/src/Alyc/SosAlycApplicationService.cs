/*
 * Serves tenant users working with ALYC operations: it deletes operations together with the rows
 * expanded from them, reads a single operation, and lists operations page by page with filters.
 * Each method takes the current tenant id first and reads through the ComplianceDbContext of the
 * ambient unit of work. Deletion copies each row into a SosAlycOperacionDeletion record and saves.
 * It then asks the accumulator service to recompute every accumulator named in the row's
 * AcumulatorInfo. The list method also returns the operation types and products in use, which a
 * caller can offer as filter choices.
 */
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.EntityFrameworkCore;
using Abp.EntityFrameworkCore.Repositories;
using Abp.EntityFrameworkCore.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.SosModule.Alerts;
using Peltafen.Compliance.SosModule.Universal;
using System;
using System.Linq.Dynamic.Core;
using Abp.MultiTenancy;
using System.Collections.Generic;

namespace Peltafen.Compliance.SosModule.Alyc
{
    /// <summary>
    /// Every method needs a tenant-side session and the "Sos.Tenant" permission, and
    /// DeleteOperacion also needs the operation-deletion permission.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize("Sos.Tenant")]
    public class SosAlycApplicationService : SosApplicationServiceBase, ISosAlycApplicationService
    {
        /// <summary>
        /// Used only during deletion, to recompute the accumulators that a removed row was
        /// registered in.
        /// </summary>
        private readonly AlycAcumulatorService _acumulatorService;

        public SosAlycApplicationService(AlycAcumulatorService acumulatorService)
        {
            _acumulatorService = acumulatorService;
        }

        [HttpPost]
        [AbpAuthorize("Sos.Tenant.Management.OperationDeletion")]
        public async Task DeleteOperacion(Universal.DeleteOperacionEditInput input)
        {
            // An empty id list returns before the tenant is resolved or the database is touched.
            if (input.OperationIds.Length == 0)
            {
                return;
            }

            // Every lookup below filters on this tenant id, so an id that belongs to another
            // tenant gets the same not-found message as an unknown id.
            int tenantId = GetCurrentTenantOrCrash();
            ComplianceDbContext cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

            // Ids are handled one at a time, and the first id that throws stops the loop for the
            // ids after it.
            for (int i = 0; i < input.OperationIds.Length; i++)
            {
                string operationId = input.OperationIds[i];

                var operacion = await cntx.SosAlycOperacion.FirstOrDefaultAsync(x => x.Id == operationId && x.TenantId == tenantId);
                if (operacion is null)
                {
                    throw new UserFriendlyException(L("SosAlycOperacion.Msg.NotFound"));
                }

                // Only source operations (Expansion 0) can be named for deletion; expanded rows
                // are removed only through their source.
                if (operacion.Expansion != 0)
                {
                    throw new UserFriendlyException(L("SosAlycOperacion.Msg.DeleteConstrained.InvalidOp"));
                }

                // These are the rows whose ExpansionFromId points at this operation, and they are
                // deleted with it.
                var expansions = await cntx.SosAlycOperacion.Where(x => x.ExpansionFromId == operacion.Id).ToListAsync();

                try
                {
                    // Expanded rows go highest Expansion first, so rows with levels 3, 2, 1 are
                    // deleted in the order 3, 2, 1, and the source is deleted last, after no
                    // expanded row points at it.
                    foreach (var toDelete in expansions.OrderByDescending(x => x.Expansion))
                    {
                        await DeleteOperacionImplAsync(cntx, tenantId, input.Reason, toDelete);
                    }

                    await DeleteOperacionImplAsync(cntx, tenantId, input.Reason, operacion);
                }
                catch (DbUpdateException ex)
                {
                    // A constraint failure means other data still refers to the row, and the user
                    // gets a readable message; any other database error is rethrown.
                    if (ex.IsConstraintException())
                    {
                        throw new UserFriendlyException(L("SosAlycOperacion.Val.DeleteConstrained"));
                    }

                    ex.ReThrow();
                }
            }
        }

        private async Task DeleteOperacionImplAsync(ComplianceDbContext cntx, int tenantId, string reason, SosAlycOperacion op)
        {
            // The archive row copies the operation's columns under the same Id and adds who
            // deleted it, when, and the caller's reason.
            SosAlycOperacionDeletion deletion = new()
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
                FechaConcertacion = op.FechaConcertacion,
                FechaLiquidacion = op.FechaLiquidacion,
                BoletoId = op.BoletoId,

                PersonId = op.PersonId,
                CuentaId = op.CuentaId,
                ProductoId = op.ProductoId,

                OrigenFondosId = op.OrigenFondosId,
                ModalidadPagoId = op.ModalidadPagoId,

                OficialCuentaUserId = op.OficialCuentaUserId,

                MonedaOperacionId = op.MonedaOperacionId,
                MontoMonedaOperacion = op.MontoMonedaOperacion,
                MontoMonedaLocal = op.MontoMonedaLocal,
                Coeficiente = op.Coeficiente,

                EmpresaTransaccionId = op.EmpresaTransaccionId,
                SucursalTransaccionId = op.SucursalTransaccionId,
                PaisTransaccionId = op.PaisTransaccionId,

                CodigoSwift = op.CodigoSwift,
                BancoCorresponsal = op.BancoCorresponsal,
                BancoGirado = op.BancoGirado,

                Cotizacion = op.Cotizacion,

                BeneficiarioIdentification = op.BeneficiarioIdentification,
                BeneficiarioIdentificationTypeId = op.BeneficiarioIdentificationTypeId,

                BusinessRulesIdentfier = op.BusinessRulesIdentfier,
                SkipBusinessRules0 = op.SkipBusinessRules0,
                BusinessRules0 = op.BusinessRules0,
                BusinessRules1 = op.BusinessRules1,

                CreatorUserId = op.CreatorUserId,
                CreationTime = op.CreationTime,

                DeletedOnUtc = Abp.Timing.Clock.Now.Truncate(),
                DeletedByUserId = AbpSession.UserId!.Value,
                DeletionReason = reason
            };
            cntx.SosAlycOperacionDeletion.Add(deletion);

            cntx.SosAlycOperacion.Remove(op);

            // The archive insert and the removal are saved before any accumulator is recomputed.
            CurrentUnitOfWork.SaveChanges();

            // AcumulatorInfo holds JSON for a collection of accumulator references, and each
            // referenced accumulator is recomputed for this tenant.
            if (deletion.AcumulatorInfo.IsPresent())
            {
                SosAcumulatorRefCollection acums = deletion.AcumulatorInfo.DeserializeFromJson<SosAcumulatorRefCollection>();

                foreach (SosAcumulatorRef acum in acums)
                {
                    await _acumulatorService.RecomputeRegisteredAcumulatorAsync(tenantId, acum.AcumulatorId);
                }
            }

            // Saves whatever the recomputation changed in the context.
            CurrentUnitOfWork.SaveChanges();
        }

        [HttpGet]
        public async Task<SosAlycOperacionDto> GetOperacion(string operacionId)
        {
            int tenantId = GetCurrentTenantOrCrash();

            var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();
            // A read-only query that loads the type, person, account and product navigations,
            // which the DTO mapping can then use.
            var operacion = await cntx.SosAlycOperacion
                .AsNoTracking()
                .Include(p => p.OperacionTipo)
                .Include(p => p.Person)
                .Include(p => p.Cuenta)
                .Include(p => p.Producto)
                .FirstOrDefaultAsync(x => x.Id == operacionId && x.TenantId == tenantId);

            // An unknown id, or one that belongs to another tenant, gets the same not-found
            // message that deletion uses.
            if (operacion is null)
            {
                throw new UserFriendlyException(L("SosAlycOperacion.Msg.NotFound"));
            }

            return ObjectMapper.Map<SosAlycOperacionDto>(operacion);
        }

        [HttpPost]
        public async Task<SosAlycOperacionListOutput> GetOperacionesForList(SosAlycOperacionListInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

            // Type choices are built from every operation of the tenant, not just the filtered
            // page, so they don't change as the filters change.
            long[] optypeids = await cntx.SosAlycOperacion.AsNoTracking()
                .Where(x => x.TenantId == tenantId)
                .Select(x => x.OperacionTipoId).Distinct().ToArrayAsync();
            var optypes = await cntx.Descriptives.AsNoTracking()
                .Where(x => x.TenantId == tenantId && optypeids.Contains(x.Id))
                .OrderBy(x => x.Description)
                .ToArrayAsync();

            // Operations with no product are left out, and the remaining ids are resolved to
            // descriptives sorted by description.
            var productids = await cntx.SosAlycOperacion.AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.ProductoId != null)
                .Select(x => x.ProductoId)
                .Distinct()
                .ToArrayAsync();
            var products = await cntx.Descriptives.AsNoTracking()
                .Where(x => x.TenantId == tenantId && productids.Contains(x.Id))
                .OrderBy(x => x.Description)
                .ToArrayAsync();

            IQueryable<SosAlycOperacionListView> query;

            // A positive AlertId limits the rows to operations linked to that alert through
            // SosAlertOriginOperation with kind "AlycOperacion"; otherwise every row of the tenant
            // is a candidate. The filters applied after this are the same in both branches.
            if (input.AlertId > 0)
            {
                // HACK!!
                query = cntx.Set<SosAlycOperacionListView>()
                    .TagWith("Hint: OPTION (RECOMPILE)")
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId)
                    .Where(x => cntx.SosAlertOriginOperation
                        .Where(y => y.TenantId == tenantId && y.AlertId == input.AlertId && y.OperationKind == "AlycOperacion")
                        .Select(y => y.OperationId)
                        .Contains(x.Id));

                // The date filter applies only when both From and To are set, and both bounds are
                // inclusive; a single bound is ignored. OperacionNro matches as a substring.
                query = query
                    .WhereIf(input.From.HasValue && input.To.HasValue,
                        x => (x.FechaOperacion >= input.From) && (x.FechaOperacion <= input.To))
                    .WhereIf(input.OperacionNro.IsPresent(),
                        x => x.OperacionNro.Contains(input.OperacionNro));

                // An empty id array turns its filter off, and NotExpandedOnly keeps only source
                // rows with Expansion 0.
                query = query
                    .WhereIf(input.OperacionTipoIds.Length != 0, x => input.OperacionTipoIds.Contains(x.OperacionTipoId))
                    .WhereIf(input.ProductoIds.Length != 0, x => x.ProductoId!=null && input.ProductoIds.Contains(x.ProductoId.Value))
                    .WhereIf(input.NotExpandedOnly, x => x.Expansion == 0);
            }
            else
            {
                // HACK!!
                query = cntx.Set<SosAlycOperacionListView>()
                    .TagWith("Hint: OPTION (RECOMPILE)")
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId);

                // Same date and number filters as in the alert branch.
                query = query
                    .WhereIf(input.From.HasValue && input.To.HasValue,
                        x => (x.FechaOperacion >= input.From) && (x.FechaOperacion <= input.To))
                    .WhereIf(input.OperacionNro.IsPresent(),
                        x => x.OperacionNro.Contains(input.OperacionNro));

                query = query
                    .WhereIf(input.OperacionTipoIds.Length != 0, x => input.OperacionTipoIds.Contains(x.OperacionTipoId))
                    .WhereIf(input.ProductoIds.Length != 0, x => x.ProductoId != null && input.ProductoIds.Contains(x.ProductoId.Value))
                    .WhereIf(input.NotExpandedOnly, x => x.Expansion == 0);
            }

            // The count runs before paging, so it gives the total number of matching rows, not the
            // size of the page.
            int count = await query.CountAsync();

            // Rows are sorted by operation date, and PageBy applies the skip and take carried by
            // the input.
            var items = await query
                .OrderBy(x => x.FechaOperacion)
                .PageBy(input)
                .ToListAsync();

            // Returns the page with its total, together with the type and product lookups mapped
            // to DescriptiveDto.
            return new SosAlycOperacionListOutput()
            {
                Operations = new PagedResultDto<SosAlycOperacionListView>(count, items),
                OperacionTipoIds = ObjectMapper.Map<DescriptiveDto[]>(optypes),
                ProductoIds = ObjectMapper.Map<DescriptiveDto[]>(products)
            };
        }
    }
}
