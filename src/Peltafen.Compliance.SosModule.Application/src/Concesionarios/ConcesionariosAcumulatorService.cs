/*
 * Recomputes stored accumulators for the Concesionarios business within one tenant. Both entry
 * points check the tenant id, load accumulators read-only with their configuration included, and
 * hand each one to the inherited RecomputeAndStoreAcumulator with the same operation key. One
 * method does this for a single accumulator found by id, the other for every accumulator
 * configured for this business.
 */
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Concesionarios
{
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class ConcesionariosAcumulatorService : AcumulatorServiceBase, ITransientDependency
    {
        [Abp.Domain.Uow.UnitOfWork]
        public override async Task RecomputeRegisteredAcumulatorAsync(int? tenantId, string id)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException($"Argument {nameof(id)} cannot be null or empty.");
            }

            var converter = await AcumulatorRepository.GetAll()
                .AsNoTracking()
                .Include(p => p.AcumulatorConfiguration)
                .FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);
            // Matching on both id and tenant means an id that belongs to another tenant is
            // reported here as not found rather than recomputed.
            if (converter == null)
            {
                throw new InvalidOperationException($"Acumulator {id} not found.");
            }

            RecomputeAndStoreAcumulator(tenantId, "ConcesionariosOperacion", converter);
        }

        [Abp.Domain.Uow.UnitOfWork]
        public override async Task RecomputeRegisteredAcumulatorsAsync(int? tenantId)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            var converters = await AcumulatorRepository.GetAll()
                .AsNoTracking()
                .Include(p => p.AcumulatorConfiguration)
                .Where(x => x.AcumulatorConfiguration.Business == SosBusinesses.Concesionarios
                && x.TenantId == tenantId)
                .ToListAsync();

            // An empty result means nothing is recomputed; otherwise each accumulator is handled
            // in turn within the same unit of work.
            foreach (var converter in converters)
                RecomputeAndStoreAcumulator(tenantId, "ConcesionariosOperacion", converter);
        }
    }
}
