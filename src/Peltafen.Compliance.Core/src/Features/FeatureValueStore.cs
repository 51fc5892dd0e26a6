/*
 * Ties ABP's feature value store to the application's Tenant and User types, handing the tenant,
 * tenant-feature and edition-feature repositories and the unit-of-work manager to the base class.
 */
using Abp.Application.Editions;
using Abp.Application.Features;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance.Features
{
    public class FeatureValueStore : AbpFeatureValueStore<Tenant, User>
    {
        /// <summary>
        /// Adds no behaviour of its own; every dependency goes straight to the base constructor.
        /// </summary>
        public FeatureValueStore(
            IRepository<Tenant> tenantRepository,
            IRepository<TenantFeatureSetting, long> tenantFeatureRepository,
            IRepository<EditionFeatureSetting, long> editionFeatureRepository,
            IUnitOfWorkManager unitOfWorkManager)
            : base(tenantRepository, tenantFeatureRepository, editionFeatureRepository, unitOfWorkManager)
        {
        }
    }
}
