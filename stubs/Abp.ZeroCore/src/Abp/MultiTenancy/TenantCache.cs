// Stand-in for the Abp.ZeroCore package (not served here): ITenantCache over the tenant repository. Reads the row each time (no cache kept here),
// so a changed tenant is seen at once.
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;

namespace Abp.MultiTenancy
{
    public class TenantCache<TTenant, TUser> : ITenantCache
        where TTenant : AbpTenant<TUser>
        where TUser : AbpUserBase
    {
        private readonly IRepository<TTenant> _tenantRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public TenantCache(IRepository<TTenant> tenantRepository, IUnitOfWorkManager unitOfWorkManager)
        {
            _tenantRepository = tenantRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        public virtual TenantCacheItem GetOrNull(int tenantId)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(null))
            {
                var item = ToItem(_tenantRepository.FirstOrDefault(tenantId));
                uow.Complete();
                return item;
            }
        }

        public virtual TenantCacheItem GetOrNull(string tenancyName)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(null))
            {
                var item = ToItem(_tenantRepository.GetAll().FirstOrDefault(t => t.TenancyName == tenancyName));
                uow.Complete();
                return item;
            }
        }

        public virtual async Task<TenantCacheItem> GetOrNullAsync(int tenantId)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(null))
            {
                var item = ToItem(await _tenantRepository.FirstOrDefaultAsync(tenantId));
                await uow.CompleteAsync();
                return item;
            }
        }

        private static TenantCacheItem ToItem(TTenant tenant)
        {
            if (tenant == null)
            {
                return null;
            }

            return new TenantCacheItem
            {
                Id = tenant.Id,
                Name = tenant.Name,
                TenancyName = tenant.TenancyName,
                ConnectionString = tenant.ConnectionString,
                EditionId = tenant.EditionId,
                IsActive = tenant.IsActive
            };
        }
    }
}
