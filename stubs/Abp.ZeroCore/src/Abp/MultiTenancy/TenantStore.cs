// Stand-in for the Abp.ZeroCore package (not served here): ITenantStore (used by ABP's tenant resolver and SettingManager) over the tenant
// repository. Reads the row each time (no cache kept here), so a changed tenant is seen at once.
using System;
using System.Linq.Expressions;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;

namespace Abp.MultiTenancy
{
    public class TenantStore<TTenant, TUser> : ITenantStore
        where TTenant : AbpTenant<TUser>
        where TUser : AbpUserBase
    {
        private readonly IRepository<TTenant> _tenantRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public TenantStore(IRepository<TTenant> tenantRepository, IUnitOfWorkManager unitOfWorkManager)
        {
            _tenantRepository = tenantRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        public TenantInfo Find(int tenantId)
        {
            return Find(t => t.Id == tenantId);
        }

        public TenantInfo Find(string tenancyName)
        {
            return Find(t => t.TenancyName == tenancyName);
        }

        private TenantInfo Find(Expression<Func<TTenant, bool>> predicate)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(null))
            {
                var tenant = _tenantRepository.FirstOrDefault(predicate);
                uow.Complete();
                return tenant == null ? null : new TenantInfo(tenant.Id, tenant.TenancyName);
            }
        }
    }
}
