/*
 * Serves a tenant's banking operations: it deletes them into an audit table and recomputes
 * affected accumulators, fetches one operation with its related records, and lists operations with
 * filters and paging. Each public method resolves the current tenant with GetCurrentTenantOrCrash
 * and takes the ComplianceDbContext from the current unit of work, so it relies on an active unit
 * of work. DeleteOperacion drives DeleteOperacionImplAsync, which copies a row into
 * SosBankingOperacionDeletion, removes it, saves, and then recomputes every accumulator named in
 * the row's AcumulatorInfo JSON. The list method also returns the operation types and products
 * that occur in the tenant's operations.
 */
using Abp;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.EntityFrameworkCore.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.Timing;
using Abp.UI;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Extensions;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Alerts;
using Peltafen.Compliance.SosModule.Universal;
using static Peltafen.Compliance.DateTimeExtensions;
using static Peltafen.Compliance.JsonSerializationExtensions;
using AbpD = Abp.UI.UserFriendlyException;
using static Peltafen.Compliance.SosModule.SosApplicationServiceBase;

namespace Peltafen.Compliance.SosModule.Banking
{
	/// <summary>
	/// The service runs only on the tenant side, and every method needs the "Sos.Tenant" permission
	/// on top of any permission set on the method itself.
	/// </summary>
	[MultiTenancySide(MultiTenancySides.Tenant)]
	[AbpAuthorize("Sos.Tenant")]
	public class SosBankingApplicationService : SosApplicationServiceBase, ISosBankingApplicationService
	{
		/// <summary>
		/// Used only after a deletion, to recompute the accumulators that the deleted operation
		/// fed.
		/// </summary>
		private readonly BankingAcumulatorService _acumulatorService;

		public SosBankingApplicationService(BankingAcumulatorService acumulatorService)
		{
			_acumulatorService = acumulatorService;
		}

		[HttpPost]
		[AbpAuthorize("Sos.Tenant.Management.OperationDeletion")]
		public async Task DeleteOperacion(DeleteOperacionEditInput input)
		{
			// An empty id list returns before the tenant check and before any database access.
			if (input.OperationIds.Length == 0) return;

			var tenantId = GetCurrentTenantOrCrash();
			var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

			string operationId;
			SosBankingOperacion operacion;

			// Ids are handled one at a time. An unknown id or a derived operation stops the loop
			// with a user-facing error, and by then SaveChanges has already been called for the
			// ids handled before it.
			for (int i = 0; i < input.OperationIds.Length; i++)
			{
				operationId = input.OperationIds[i];
				operacion = await cntx.SosBankingOperacion.FirstOrDefaultAsync(x => x.Id == operationId && x.TenantId == tenantId);

				if (operacion == null) throw new AbpD(L("SosBankingOperacion.Msg.NotFound"));
				// Only root operations (Expansion 0) can be deleted directly. Derived operations
				// are removed together with their root.
				if (operacion.Expansion != 0) throw new AbpD(L("SosBankingOperacion.Msg.DeleteConstrained.InvalidOp"));

				var derives = await cntx.SosBankingOperacion.Where(x => x.ExpansionFromId == operacion.Id).ToListAsync();

				try
				{
					// Deeper expansions go first and the root goes last. For example, children
					// with Expansion 2 and 1 are deleted in that order, and then the root, so rows
					// that point at the root through ExpansionFromId are gone before it.
					foreach (var child in derives.OrderByDescending(x => x.Expansion))
					{
						await DeleteOperacionImplAsync(cntx, tenantId, input.Reason, child);
					}

					await DeleteOperacionImplAsync(cntx, tenantId, input.Reason, operacion);
				}
				catch (DbUpdateException dbe)
				{
					// A constraint violation becomes a localized user message, and any other
					// database error is rethrown.
					if (dbe.IsConstraintException())
					{
						throw new AbpD(L("SosBankingOperacion.Val.DeleteConstrained"));
					}

					dbe.ReThrow();
				}
			}
		}

		private async Task DeleteOperacionImplAsync(ComplianceDbContext cntx, int tenantId, string reason, SosBankingOperacion op)
		{
			// Snapshots every field of the operation along with deletion metadata.
			// AbpSession.UserId.Value throws if no user is logged in.
			var operDeletion = new SosBankingOperacionDeletion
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
				CodigoSwift = op.CodigoSwift,
				OtroBanco = op.OtroBanco,
				OtroCuenta = op.OtroCuenta,
				OtroIdPersona = op.OtroIdPersona,
				OtroTipoIdPersona = op.OtroTipoIdPersona,
				OtroNombrePersona = op.OtroNombrePersona,
				BusinessRulesIdentfier = op.BusinessRulesIdentfier,
				SkipBusinessRules0 = op.SkipBusinessRules0,
				BusinessRules0 = op.BusinessRules0,
				BusinessRules1 = op.BusinessRules1,
				CreatedByUserId = op.CreatorUserId,
				CreatedOnUtc = op.CreationTime,
				DeletedOnUtc = Clock.Now.Truncate(),
				DeletedByUserId = AbpSession.UserId.Value,
				DeletionReason = reason
			};

			// The archive insert and the removal go into the same SaveChanges.
			cntx.SosBankingOperacionDeletion.Add(operDeletion);
			cntx.SosBankingOperacion.Remove(op);

			// Saving here writes the removal to the database before any accumulator is recomputed.
			CurrentUnitOfWork.SaveChanges();

			// AcumulatorInfo is JSON holding accumulator references. Each reference triggers one
			// recomputation, so an accumulator listed twice is recomputed twice.
			if (operDeletion.AcumulatorInfo.IsPresent())
			{
				var ainfo = operDeletion.AcumulatorInfo.DeserializeFromJson<SosAcumulatorRefCollection>();

				foreach (var aref in ainfo)
				{
					await _acumulatorService.RecomputeRegisteredAcumulatorAsync(tenantId, aref.AcumulatorId);
				}
			}

			// Persists whatever the recomputation changed in the tracked context.
			CurrentUnitOfWork.SaveChanges();
		}

		[HttpGet]
		public async Task<SosBankingOperacionDto> GetOperacion(string operacionId)
		{
			var tenantId = GetCurrentTenantOrCrash();
			var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

			// Filtering by tenant as well as id means that an id belonging to another tenant gives
			// the same NotFound error.
			var oper = await cntx.SosBankingOperacion
							.AsNoTracking()
							.Include(p => p.OperacionTipo)
							.Include(p => p.Person)
							.Include(p => p.Cuenta)
							.Include(p => p.Producto)
							.FirstOrDefaultAsync(x => x.Id == operacionId && x.TenantId == tenantId);

			if (oper == null) throw new AbpD(L("SosBankingOperacion.Msg.NotFound"));

			return ObjectMapper.Map<SosBankingOperacionDto>(oper);
		}

		[HttpPost]
		public async Task<SosBankingOperacionListOutput> GetOperacionesForList(SosBankingOperacionListInput input)
		{
			var tenantId = GetCurrentTenantOrCrash();
			var cntx = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

			// Operation types are gathered from all of the tenant's operations, regardless of the
			// list filters, and are then resolved to descriptives sorted by description.
			var optypeids = await cntx
				.SosBankingOperacion
				.AsNoTracking()
				.Where(x => x.TenantId == tenantId)
				.Select(x => x.OperacionTipoId)
				.Distinct()
				.ToArrayAsync();

			var optypes = await cntx
				.Descriptives
				.AsNoTracking()
				.Where(x => x.TenantId == tenantId && optypeids.Contains(x.Id))
				.OrderBy(x => x.Description)
				.ToArrayAsync();

			// Products are collected the same way, and operations without a product are skipped.
			var productids = await cntx
				.SosBankingOperacion
				.AsNoTracking()
				.Where(x => x.TenantId == tenantId && x.ProductoId.HasValue)
				.Select(x => x.ProductoId)
				.Distinct()
				.ToArrayAsync();

			var productos = await cntx
				.Descriptives
				.AsNoTracking()
				.Where(x => x.TenantId == tenantId && productids.Contains(x.Id))
				.OrderBy(x => x.Description)
				.ToArrayAsync();

			IQueryable<SosBankingOperacionListView> query;

			// A positive AlertId limits the list to operations linked to that alert through
			// SosAlertOriginOperation rows of kind "BankingOperacion".
			if (input.AlertId > 0)
			{
				// TagWith adds the hint text as a comment on the generated SQL. The date range
				// applies only when both From and To are set, and both ends are inclusive.
				query = cntx.Set<SosBankingOperacionListView>()
						.TagWith("Hint: OPTION (RECOMPILE)")
						.AsNoTracking()
						.Where(x => x.TenantId == tenantId)
						.Where(x => cntx.SosAlertOriginOperation.Where(y =>
								y.TenantId == tenantId
								&& y.AlertId == input.AlertId
								&& y.OperationKind == "BankingOperacion")
							.Select(y => y.OperationId).Contains(x.Id))
						.WhereIf(input.From != null && input.To != null, x => x.FechaOperacion >= input.From && x.FechaOperacion <= input.To)
						.WhereIf(input.OperacionNro.IsPresent(), x => x.OperacionNro.Contains(input.OperacionNro))
						.WhereIf(input.OperacionTipoIds.Length != 0, x => input.OperacionTipoIds.Contains(x.OperacionTipoId))
						.WhereIf(input.ProductoIds.Length != 0, x => x.ProductoId.HasValue && input.ProductoIds.Contains(x.ProductoId.Value))
						.WhereIf(input.NotExpandedOnly, x => x.Expansion == 0);
			}
			else
			{
				// Same filters as the alert branch, without the alert restriction.
				query = cntx.Set<SosBankingOperacionListView>()
						.TagWith("Hint: OPTION (RECOMPILE)")
						.AsNoTracking()
						.Where(x => x.TenantId == tenantId)
						.WhereIf(input.From != null && input.To != null, x => x.FechaOperacion >= input.From && x.FechaOperacion <= input.To)
						.WhereIf(input.OperacionNro.IsPresent(), x => x.OperacionNro.Contains(input.OperacionNro))
						.WhereIf(input.OperacionTipoIds.Length != 0, x => input.OperacionTipoIds.Contains(x.OperacionTipoId))
						.WhereIf(input.ProductoIds.Length != 0, x => x.ProductoId.HasValue && input.ProductoIds.Contains(x.ProductoId.Value))
						.WhereIf(input.NotExpandedOnly, x => x.Expansion == 0);
			}

			// The count runs on the filtered query before paging, so it gives the total number of
			// matches. The page is then ordered by FechaOperacion and cut by PageBy using the
			// input's skip and take values.
			var cnt = await query.CountAsync();
			var items = await query.OrderBy(x => x.FechaOperacion).PageBy(input).ToListAsync();

			return new SosBankingOperacionListOutput
			{
				Operations = new PagedResultDto<SosBankingOperacionListView>(cnt, items),
				OperacionTipoIds = ObjectMapper.Map<DescriptiveDto[]>(optypes),
				ProductoIds = ObjectMapper.Map<DescriptiveDto[]>(productos)
			};
		}
	}
}
