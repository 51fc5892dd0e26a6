/*
 * Recomputes and stores the accumulators of one tenant for the Cva business. It either loads a
 * single accumulator by id or loads every accumulator whose configuration belongs to Cva. The
 * accumulators are read without change tracking, with their configuration included. Each one is
 * then passed to the inherited RecomputeAndStoreAcumulator together with the fixed string
 * "CvaOperacion".
 */
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Cva
{
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class CvaAcumulatorService : AcumulatorServiceBase, ITransientDependency
    {
        [UnitOfWork]
        public override async Task RecomputeRegisteredAcumulatorAsync(int? tenantId, string id)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException($"Argument {nameof(id)} cannot be null or empty.");
            }

            // The match is on id and tenant only, not on business, so any accumulator of this
            // tenant with this id is recomputed through the Cva path.
            var acumulator = await this.AcumulatorRepository.GetAll()
                .AsNoTracking()
                .Include(p => p.AcumulatorConfiguration)
                .FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);
            if (acumulator == null)
            {
                throw new InvalidOperationException($"Acumulator {id} not found.");
            }

            RecomputeAndStoreAcumulator(tenantId, "CvaOperacion", acumulator);
        }

        [UnitOfWork]
        public override async Task RecomputeRegisteredAcumulatorsAsync(int? tenantId)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            // Because the filter is on the configuration's business, a tenant with no Cva
            // accumulators yields an empty list and nothing is recomputed.
            var recordsList = await this.AcumulatorRepository.GetAll()
                .AsNoTracking()
                .Include(p => p.AcumulatorConfiguration)
                .Where(x => x.AcumulatorConfiguration.Business == SosBusinesses.Cva
                            && x.TenantId == tenantId)
                .ToListAsync();
            // Accumulators are handled one after another; an exception from one stops the rest.
            foreach (SosAcumulator acumulator in recordsList)
            {
                RecomputeAndStoreAcumulator(tenantId, "CvaOperacion", acumulator);
            }
        }
    }
}
