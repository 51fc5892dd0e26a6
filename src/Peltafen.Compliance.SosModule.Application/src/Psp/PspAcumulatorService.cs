/*
 * Recomputes and stores PSP accumulators for one tenant, either a single one by id or every one
 * whose configuration's business is Psp. Both paths check the tenant id, load accumulators
 * untracked with their configuration included, and pass each to the base class's
 * RecomputeAndStoreAcumulator with the fixed "PspOperacion" argument, inside a unit of work.
 */
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.SosModule;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Psp;

[MultiTenancySide(Abp.MultiTenancy.MultiTenancySides.Tenant)]
public class PspAcumulatorService : AcumulatorServiceBase, ITransientDependency
{
    [UnitOfWork]
    public override async Task RecomputeRegisteredAcumulatorAsync(int? tenantId, string id)
    {
        ThrowHelper.EnsureTenantId(tenantId);

        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException($"Argument {nameof(id)} cannot be null or empty.");
        }

        // The query also filters on tenant, so an id that belongs to another tenant is reported as
        // not found.
        var acumulator = await AcumulatorRepository
            .GetAll()
            .AsNoTracking()
            .Include(p => p.AcumulatorConfiguration)
            .FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);
        if (acumulator == null)
        {
            throw new InvalidOperationException($"Acumulator {id} not found.");
        }

        RecomputeAndStoreAcumulator(tenantId, "PspOperacion", acumulator);
    }

    [UnitOfWork]
    public override async Task RecomputeRegisteredAcumulatorsAsync(int? tenantId)
    {
        ThrowHelper.EnsureTenantId(tenantId);

        var acumulators = await AcumulatorRepository
            .GetAll()
            .AsNoTracking()
            .Include(p => p.AcumulatorConfiguration)
            .Where(x => x.AcumulatorConfiguration.Business == SosBusinesses.Psp && x.TenantId == tenantId)
            .ToListAsync();
        // An empty result does nothing and raises no error, unlike the single-id path.
        foreach (var acumulator in acumulators)
        {
            RecomputeAndStoreAcumulator(tenantId, "PspOperacion", acumulator);
        }
    }
}
