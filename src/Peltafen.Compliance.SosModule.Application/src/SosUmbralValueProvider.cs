/*
 * Supplies threshold options and values, read from the SosUmbral table for one tenant, through the
 * value-provider interface. GetOptionsAsync lists a tenant's non-deleted records as name/id pairs
 * sorted by name. GetValueAsync takes one of those id strings back and returns that record's
 * Value. Each call opens its own new unit of work, switches it to the given tenant, reads without
 * tracking and completes the unit in a finally block.
 */
using Abp;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.Localization;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Transactions;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule
{
    public class SosUmbralValueProvider : IValueProvider, ITransientDependency
    {
        private readonly ILocalizationManager _localizationManager;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IDbContextProvider<ComplianceDbContext> _dbContextProvider;

        public SosUmbralValueProvider(ILocalizationManager localizationManager, IUnitOfWorkManager unitOfWorkManager, IDbContextProvider<ComplianceDbContext> dbContextProvider)
        {
            _localizationManager = localizationManager;
            _unitOfWorkManager = unitOfWorkManager;
            _dbContextProvider = dbContextProvider;
        }

        public string ProviderName => "SosUmbralValueProvider";

        public string ProviderDisplayName => _localizationManager.GetString("Sos", "SosUmbralValueProvider.DisplayName");

        public async Task<NameValue[]> GetOptionsAsync(int? tenantId)
        {
            tenantId.EnsureTenantId();
            // RequiresNew starts a separate unit of work rather than joining the caller's, and the
            // tenant override on the next line applies to this new unit through Current.
            using var uow = _unitOfWorkManager.Begin(TransactionScopeOption.RequiresNew);
            using var _ = _unitOfWorkManager.Current.SetTenantId(tenantId);
            using var dbcntx = await _dbContextProvider.GetDbContextAsync();
            try
            {
                NameValue[] array = await dbcntx.SosUmbral
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Name)
                    .Select(x => new NameValue(x.Name, Convert.ToString(x.Id)))
                    .ToArrayAsync();
                return array;
            }
            finally
            {
                // Completing in finally means the unit is closed even when the query throws.
                await uow.CompleteAsync();
            }
        }

        public async Task<object> GetValueAsync(int? tenantId, string name)
        {
            tenantId.EnsureTenantId();
            // Empty, non-numeric or out-of-range names skip the database entirely and fall through
            // to zero.
            if (name.IsPresent() && long.TryParse(name, out long id))
            {
                using var uow = _unitOfWorkManager.Begin(TransactionScopeOption.RequiresNew);
                using var _ = _unitOfWorkManager.Current.SetTenantId(tenantId);
                using var dbcntx = await _dbContextProvider.GetDbContextAsync();
                try
                {
                    SosUmbral f = await dbcntx.SosUmbral
                        .AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);
                    if (f != null)
                    {
                        return f.Value;
                    }
                }
                finally
                {
                    await uow.CompleteAsync();
                }
            }
            // Reached for an unparsable name or when no record matches the id and tenant, so
            // callers get 0 rather than null.
            return decimal.Zero;
        }
    }
}
