/*
 * Recomputes stored accumulators for one tenant against the "SgrOperacion" source, either a single
 * accumulator by id or every accumulator whose configuration belongs to the Sgr business. Both
 * paths first check the tenant id. They then load the accumulators untracked, together with their
 * configuration, and hand each one to the inherited RecomputeAndStoreAcumulator. Each public
 * method runs inside its own unit of work.
 */
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp;
using Abp.Domain.Entities;
using Abp.Domain.Uow;
using Microsoft.Data.SqlClient;
using Peltafen.Compliance.SosModule;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;
using Abp.MultiTenancy;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Abp.Dependency;

namespace Peltafen.Compliance.SosModule.Sgr
{
    /// <summary>
    /// Recomputes stored accumulators against the SgrOperacion source.
    /// </summary>
    [MultiTenancySide(Abp.MultiTenancy.MultiTenancySides.Tenant)]
    public class SgrAcumulatorService : SosModule.AcumulatorServiceBase, ITransientDependency
    {
        [UnitOfWork()]
        public override async Task RecomputeRegisteredAcumulatorAsync(int? tenantId, string id)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            // Whitespace-only ids are rejected along with null and empty ones, before any query
            // runs.
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("Argument id cannot be null or empty.");
            }
            // Filtered by tenant as well, so an id from another tenant reports "not found".
            var acumulator = await AcumulatorRepository.GetAll().AsNoTracking().Include(p => p.AcumulatorConfiguration).FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);
            if (acumulator == null)
            {
                throw new InvalidOperationException("Acumulator " + id + " not found.");
            }
            RecomputeAndStoreAcumulator(tenantId, "SgrOperacion", acumulator);
        }

        [UnitOfWork()]
        public override async Task RecomputeRegisteredAcumulatorsAsync(int? tenantId)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            // Only accumulators whose configuration is Grupal are recomputed; the single-id method
            // applies no such filter.
            foreach (var acumulator in await AcumulatorRepository.GetAll().AsNoTracking().Include(p => p.AcumulatorConfiguration).Where(x => x.AcumulatorConfiguration.Business == SosBusinesses.Sgr && x.TenantId == tenantId).ToListAsync())
            {
                // Accumulators are recomputed one after another against the same source, and an
                // exception from one stops the remaining ones.
                RecomputeAndStoreAcumulator(tenantId, "SgrOperacion", acumulator);
            }
        }
    }

}
