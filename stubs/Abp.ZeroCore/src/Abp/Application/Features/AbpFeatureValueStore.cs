// Stand-in for the Abp.ZeroCore package (not served here): IFeatureValueStore: a tenant's own feature value, else its edition's.
using System.Threading.Tasks;
using Abp.Application.Editions;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Abp.Threading;

namespace Abp.Application.Features
{
    public class AbpFeatureValueStore<TTenant, TUser> : IFeatureValueStore
        where TTenant : AbpTenant<TUser>
        where TUser : AbpUserBase
    {
        protected IRepository<TTenant> TenantRepository { get; }

        protected IRepository<TenantFeatureSetting, long> TenantFeatureRepository { get; }

        protected IRepository<EditionFeatureSetting, long> EditionFeatureRepository { get; }

        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        public AbpFeatureValueStore(
            IRepository<TTenant> tenantRepository,
            IRepository<TenantFeatureSetting, long> tenantFeatureRepository,
            IRepository<EditionFeatureSetting, long> editionFeatureRepository,
            IUnitOfWorkManager unitOfWorkManager)
        {
            TenantRepository = tenantRepository;
            TenantFeatureRepository = tenantFeatureRepository;
            EditionFeatureRepository = editionFeatureRepository;
            UnitOfWorkManager = unitOfWorkManager;
        }

        /// <summary>
        /// Reads the repositories on every call; the real AbpFeatureValueStore answers from cached
        /// tenant and edition feature values.
        /// </summary>
        public virtual async Task<string> GetValueOrNullAsync(int tenantId, Feature feature)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                var value = await GetTenantValueOrNullAsync(tenantId, feature.Name);
                if (value == null)
                {
                    int? editionId;
                    using (UnitOfWorkManager.Current.SetTenantId(null))
                    {
                        editionId = (await TenantRepository.FirstOrDefaultAsync(tenantId))?.EditionId;
                    }

                    if (editionId.HasValue)
                    {
                        value = await GetEditionValueOrNullAsync(editionId.Value, feature.Name);
                    }
                }

                await uow.CompleteAsync();
                return value;
            }
        }

        public virtual string GetValueOrNull(int tenantId, Feature feature)
        {
            return AsyncHelper.RunSync(() => GetValueOrNullAsync(tenantId, feature));
        }

        /// <summary>The value the tenant itself has for the feature, or null.</summary>
        public virtual async Task<string> GetTenantValueOrNullAsync(int tenantId, string featureName)
        {
            using (UnitOfWorkManager.Current.SetTenantId(tenantId))
            {
                return (await TenantFeatureRepository.FirstOrDefaultAsync(f => f.TenantId == tenantId && f.Name == featureName))?.Value;
            }
        }

        /// <summary>The value the edition has for the feature, or null.</summary>
        public virtual async Task<string> GetEditionValueOrNullAsync(int editionId, string featureName)
        {
            using (UnitOfWorkManager.Current.SetTenantId(null))
            {
                return (await EditionFeatureRepository.FirstOrDefaultAsync(f => f.EditionId == editionId && f.Name == featureName))?.Value;
            }
        }
    }
}
