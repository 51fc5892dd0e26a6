/*
 * Recomputes banking accumulators for one tenant, either a single accumulator by id or every
 * accumulator whose configuration belongs to the banking business. Both paths check the tenant,
 * load accumulators read-only together with their configuration, and pass each one to
 * RecomputeAndStoreAcumulator with "BankingOperacion".
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Extensions;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Banking
{
    [Abp.MultiTenancy.MultiTenancySide(Abp.MultiTenancy.MultiTenancySides.Tenant)]
    public class BankingAcumulatorService : AcumulatorServiceBase, ITransientDependency
    {
        [UnitOfWork]
        public override async Task RecomputeRegisteredAcumulatorAsync(int? tenantId, string id)
        {
            Peltafen.Compliance.ThrowHelper.EnsureTenantId(tenantId);
            // A whitespace-only id is rejected as well as a null or empty one.
            if (id.IsNullOrWhiteSpace()) throw new ArgumentException($"Argument {nameof(id)} cannot be null or empty.");
            SosAcumulator acumulator = await AcumulatorRepository.GetAll().AsNoTracking()
                .Include(p => p.AcumulatorConfiguration)
                .FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);
            // The query matches on tenant as well as id, so an id belonging to another tenant also
            // ends up here as not found.
            if (acumulator == null) throw new InvalidOperationException("Acumulator " + id + " not found.");
            RecomputeAndStoreAcumulator(tenantId, "BankingOperacion", acumulator);
        }

        [UnitOfWork]
        public override async Task RecomputeRegisteredAcumulatorsAsync(int? tenantId)
        {
            Peltafen.Compliance.ThrowHelper.EnsureTenantId(tenantId);
            var list = await AcumulatorRepository.GetAll().AsNoTracking()
                .Include(p => p.AcumulatorConfiguration)
                .Where(x => x.AcumulatorConfiguration.Business == SosBusinesses.Banking && x.TenantId == tenantId)
                .ToListAsync();
            // An empty list leaves nothing to recompute, and no error is raised.
            foreach (var acumulator in list)
            {
                RecomputeAndStoreAcumulator(tenantId, "BankingOperacion", acumulator);
            }
        }
    }
}
