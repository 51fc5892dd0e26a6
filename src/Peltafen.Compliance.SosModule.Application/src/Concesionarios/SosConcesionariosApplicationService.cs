/*
 * Serves tenant-side reads, paged lists and deletions of SosConcesionariosOperacion records, all
 * through the ComplianceDbContext of the current unit of work. Every method first resolves the
 * tenant with GetCurrentTenantOrCrash and filters by it. Deleting archives each record into
 * SosConcesionariosOperacionDeletion with who, when and why, removes it, and has
 * ConcesionariosAcumulatorService recompute each acumulator listed in the record's AcumulatorInfo
 * JSON. Listing builds one filtered query over SosConcesionariosOperacionListView, optionally
 * narrowed to one alert's operations, and returns the total count, one page ordered by
 * FechaOperacion, and the operation-type and product descriptives the tenant's operations use.
 */
using Abp;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.SosModule.Universal;
using Microsoft.Data.SqlClient.Server;
using Peltafen.Compliance.People;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.SosModule.Alerts;
using Peltafen.Compliance.SosModule.Concesionarios;
using Abp.Runtime.Validation;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.EntityFrameworkCore.Uow;

namespace Peltafen.Compliance.SosModule.Concesionarios
{
    /// <summary>
    /// Only tenant-side callers with Sos.Tenant reach any method; deletion additionally needs its
    /// own permission below.
    /// </summary>
    [Abp.MultiTenancy.MultiTenancySide(Abp.MultiTenancy.MultiTenancySides.Tenant)]
    [AbpAuthorize("Sos.Tenant")]
    public class SosConcesionariosApplicationService : SosApplicationServiceBase, ISosConcesionariosApplicationService
    {
        private readonly ConcesionariosAcumulatorService _acumulatorService;

        public SosConcesionariosApplicationService(
           ConcesionariosAcumulatorService acumulatorService
               )
        {
            _acumulatorService = acumulatorService;
        }


        [HttpPost]
        [AbpAuthorize("Sos.Tenant.Management.OperationDeletion")]
        public async Task DeleteOperacion(DeleteOperacionEditInput input)
        {
            // An empty id array returns before any database work.
            if (input.OperationIds.Length == 0)
                return;

            int tenantId = GetCurrentTenantOrCrash();
            var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();


            // Ids are handled one at a time; the first one that is missing or not an original
            // stops the loop with a UserFriendlyException.
            for (int i = 0; i < input.OperationIds.Length; i++)
            {
                string operationId = input.OperationIds[i];
                // The tenant filter means an id belonging to another tenant is reported as not
                // found.
                var operacion = await cntx.SosConcesionariosOperacion.FirstOrDefaultAsync(x => x.Id == operationId && x.TenantId == tenantId);
                if (operacion == null)
                    throw new UserFriendlyException(L("SosConcesionariosOperacion.Msg.NotFound"));
                // Only originals (Expansion 0) can be named for deletion; records with a nonzero
                // Expansion are removed only together with their source.
                if (operacion.Expansion != 0)
                    throw new UserFriendlyException(L("SosConcesionariosOperacion.Msg.DeleteConstrained.InvalidOp"));

                // Loads every record whose ExpansionFromId points at this original, so they are
                // deleted with it.
                List<SosConcesionariosOperacion> expansiones = await cntx.SosConcesionariosOperacion.Where(x => x.ExpansionFromId == operacion.Id).ToListAsync();

                try
                {
                    // Highest Expansion goes first and the original last; for expansions 2 and 1
                    // the order is 2, 1, then the original, so the record the others point to via
                    // ExpansionFromId is removed after them.
                    foreach (var item in expansiones.OrderByDescending(x => x.Expansion))
                    {
                        await DeleteOperacionImplAsync(cntx, tenantId, input.Reason, item);
                    }
                    await DeleteOperacionImplAsync(cntx, tenantId, input.Reason, operacion);
                }
                catch (Microsoft.EntityFrameworkCore.DbUpdateException ex) when (ex.IsConstraintException())
                {
                    // A database constraint violation raised while saving any of these deletions
                    // is turned into the localized DeleteConstrained message.
                    throw new UserFriendlyException(L("SosConcesionariosOperacion.Val.DeleteConstrained"));
                }
            }


        }

        /// <summary>
        /// Archives one record, removes it and refreshes the acumulators it contributed to; callers
        /// pass records already loaded and tracked by cntx.
        /// </summary>
        private async Task DeleteOperacionImplAsync(ComplianceDbContext cntx, int tenantId, string reason, SosConcesionariosOperacion op)
        {
            // Copies every stored field so the archive row keeps the full record, then stamps the
            // deletion time, user and reason; UserId.Value throws if the session has no user.
            var deletedEntity = new SosConcesionariosOperacionDeletion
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
                MonedaOperacionId = op.MonedaOperacionId,
                MontoMonedaOperacion = op.MontoMonedaOperacion,
                MontoMonedaLocal = op.MontoMonedaLocal,
                Coeficiente = op.Coeficiente,
                EmpresaTransaccionId = op.EmpresaTransaccionId,
                SucursalTransaccionId = op.SucursalTransaccionId,
                PersonIntervinienteId = op.PersonIntervinienteId,
                Dominio = op.Dominio,
                FechaFactura = op.FechaFactura,
                NumeroFactura = op.NumeroFactura,
                NumeroRecibo = op.NumeroRecibo,
                MontoFactura = op.MontoFactura,
                MontoCheque = op.MontoCheque,
                MontoDeposito = op.MontoDeposito,
                MontoEfectivo = op.MontoEfectivo,
                MontoFinanciado = op.MontoFinanciado,
                MontoTomaUsado = op.MontoTomaUsado,
                MontoTransferencia = op.MontoTransferencia,
                Comentarios = op.Comentarios,
                BusinessRulesIdentfier = op.BusinessRulesIdentfier,
                SkipBusinessRules0 = op.SkipBusinessRules0,
                BusinessRules0 = op.BusinessRules0,
                BusinessRules1 = op.BusinessRules1,
                CreationTime = op.CreationTime,
                CreatorUserId = op.CreatorUserId,
                DeletedOnUtc = Abp.Timing.Clock.Now.Truncate(),
                DeletedByUserId = AbpSession.UserId.Value,
                DeletionReason = reason,
            };

            cntx.SosConcesionariosOperacionDeletion.Add(deletedEntity);
            cntx.SosConcesionariosOperacion.Remove(op);

            // The insert and removal are flushed before the recompute, so a recompute that reads
            // the database no longer finds this operation.
            CurrentUnitOfWork.SaveChanges();

            // AcumulatorInfo is a JSON SosAcumulatorRefCollection; each entry's AcumulatorId is
            // recomputed in turn, and a record without it skips this step.
            if (deletedEntity.AcumulatorInfo.IsPresent())
            {
                var acumulatorsIds = deletedEntity.AcumulatorInfo.DeserializeFromJson<SosAcumulatorRefCollection>();
                foreach (var acumulatorsId in acumulatorsIds)
                {
                    await _acumulatorService.RecomputeRegisteredAcumulatorAsync(tenantId, acumulatorsId.AcumulatorId);
                }
            }

            // Persists whatever the recomputes changed.
            CurrentUnitOfWork.SaveChanges();
        }
        [HttpGet]
        public async Task<SosConcesionariosOperacionDto> GetOperacion(string operacionId)
        {
            int tenantId = GetCurrentTenantOrCrash();

            var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

            // Read without tracking, with the type, person, account and product loaded so the
            // mapped DTO can carry them.
            var operacion = await cntx.SosConcesionariosOperacion.AsNoTracking()
                .Include(p => p.OperacionTipo)
                .Include(p => p.Person)
                .Include(p => p.Cuenta)
                .Include(p => p.Producto)
                .FirstOrDefaultAsync(x => x.Id == operacionId && x.TenantId == tenantId);

            if (operacion == null)
                throw new UserFriendlyException(L("SosConcesionariosOperacion.Msg.NotFound"));

            return ObjectMapper.Map<SosConcesionariosOperacionDto>(operacion);
        }

        [HttpPost]
        public async Task<SosConcesionariosOperacionListOutput> GetOperacionesForList(SosConcesionariosOperacionListInput input)
        {
            int tenantId = GetCurrentTenantOrCrash();
            var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

            // Filter choices come from all of the tenant's operations, not the filtered page, so
            // they do not change with the input; types are sorted by Description.
            var optypeids = await cntx.SosConcesionariosOperacion.AsNoTracking().Where(x => x.TenantId == tenantId).Select(x => x.OperacionTipoId).Distinct().ToArrayAsync();
            var optypes = await cntx.Descriptives.AsNoTracking().Where(x => x.TenantId == tenantId && optypeids.Contains(x.Id)).OrderBy(x => x.Description)
                .ToArrayAsync();
            // Products are collected only from operations that have a ProductoId.
            var productids = await cntx.SosConcesionariosOperacion.AsNoTracking().Where(x => x.TenantId == tenantId && x.ProductoId.HasValue).Select(x => x.ProductoId).Distinct().ToArrayAsync();
            var producs = await cntx.Descriptives.AsNoTracking().Where(x => x.TenantId == tenantId && productids.Contains(x.Id)).OrderBy(x => x.Description)
                .ToArrayAsync();

            IQueryable<SosConcesionariosOperacionListView> query;

            // A positive AlertId keeps only ids that SosAlertOriginOperation records for that
            // alert with OperationKind "ConcesionariosOperacion"; zero or negative skips that
            // restriction.
            if (input.AlertId > 0)
            {
                // TagWith puts the text as a comment into the generated SQL. The date range
                // applies only when both From and To are set, with both ends inclusive; giving
                // only From applies no date filter. OperacionNro matches as a substring, and an
                // empty type or product array means no filter on that field.
                query = cntx.Set<SosConcesionariosOperacionListView>()
                    .TagWith("Hint: OPTION (RECOMPILE)")
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId)
                    .Where(x => cntx.SosAlertOriginOperation.Where(y => y.TenantId == tenantId
                        && y.AlertId == input.AlertId && y.OperationKind == "ConcesionariosOperacion")
                        .Select(y => y.OperationId)
                        .Contains(x.Id))
                    .WhereIf(input.From != null && input.To != null, x => x.FechaOperacion >= input.From && x.FechaOperacion <= input.To)
                    .WhereIf(input.OperacionNro.IsPresent(), x => x.OperacionNro.Contains(input.OperacionNro))
                    .WhereIf(input.OperacionTipoIds.Length > 0, x => input.OperacionTipoIds.Contains(x.OperacionTipoId))
                    .WhereIf(input.ProductoIds.Length > 0, x => x.ProductoId != null && input.ProductoIds.Contains(x.ProductoId.Value))
                    .WhereIf(input.NotExpandedOnly, x => x.Expansion == 0)
                    ;
            }
            else
            {
                // Same filters as the alert branch, without the alert restriction.
                query = cntx.Set<SosConcesionariosOperacionListView>()
                    .TagWith("Hint: OPTION (RECOMPILE)")
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId)
                    .WhereIf(input.From != null && input.To != null, x => x.FechaOperacion >= input.From && x.FechaOperacion <= input.To)
                    .WhereIf(input.OperacionNro.IsPresent(), x => x.OperacionNro.Contains(input.OperacionNro))
                    .WhereIf(input.OperacionTipoIds.Length > 0, x => input.OperacionTipoIds.Contains(x.OperacionTipoId))
                    .WhereIf(input.ProductoIds.Length > 0, x => x.ProductoId != null && input.ProductoIds.Contains(x.ProductoId.Value))
                    .WhereIf(input.NotExpandedOnly, x => x.Expansion == 0)
                    ;
            }

            // The count runs on the unpaged query, so it is the total of all matches; the page is
            // then cut by PageBy after ordering by FechaOperacion.
            int countQuery = await query.CountAsync();
            var items = await query.OrderBy(x => x.FechaOperacion).PageBy(input).ToListAsync();

            // The page items are the list view rows themselves, while the type and product
            // descriptives are mapped to DescriptiveDto arrays.
            return new SosConcesionariosOperacionListOutput
            {
                Operations = new PagedResultDto<SosConcesionariosOperacionListView>(countQuery, items),
                OperacionTipoIds = ObjectMapper.Map<Commons.DescriptiveDto[]>(optypes),
                ProductoIds = ObjectMapper.Map<Commons.DescriptiveDto[]>(producs),
            };
        }     
    }
}
