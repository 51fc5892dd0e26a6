/*
 * Recomputes stored acumulators for one tenant, either one chosen by id or every one whose
 * configuration belongs to SosBusinesses.Alyc. Each method checks the tenant and loads acumulators
 * untracked, with their configuration. It then passes each one to the inherited
 * RecomputeAndStoreAcumulator under the fixed name "AlycOperacion".
 */
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Peltafen.Compliance.SosModule.Alyc
{
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class AlycAcumulatorService : AcumulatorServiceBase, ITransientDependency
    {
        [UnitOfWork]
        public async override Task RecomputeRegisteredAcumulatorAsync(int? tenantId, string id)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            if (string.IsNullOrWhiteSpace(id)) { throw new ArgumentException($"Argument {nameof(id)} cannot be null or empty."); }
            // Matching on TenantId as well as Id means an id that belongs to another tenant is
            // reported as not found.
            var acumulator = await AcumulatorRepository.GetAll().AsNoTracking().Include(p => p.AcumulatorConfiguration).FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);
            if (acumulator == null) { throw new InvalidOperationException($"Acumulator {id} not found."); }
            this.RecomputeAndStoreAcumulator(tenantId, "AlycOperacion", acumulator);
        }

        [UnitOfWork]
        public async override Task RecomputeRegisteredAcumulatorsAsync(int? tenantId)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            // This path filters by business, so only Alyc acumulators are recomputed. The
            // single-id path has no such filter. An empty list does nothing.
            var acumulators = await AcumulatorRepository.GetAll().AsNoTracking().Include(p => p.AcumulatorConfiguration).Where(x => x.AcumulatorConfiguration.Business == SosBusinesses.Alyc && x.TenantId == tenantId).ToListAsync();
            foreach (var acumulator in acumulators)
            {
                this.RecomputeAndStoreAcumulator(tenantId, "AlycOperacion", acumulator);
            }
        }
    }
}
