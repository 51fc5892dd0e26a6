// Stand-in for the Abp.ZeroCore package (not served here): the tenant manager: tenants and their feature values.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Abp.Application.Features;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Threading;
using Abp.UI;

namespace Abp.MultiTenancy
{
    /// <summary>
    /// Manages tenants and their feature values through the tenant and tenant-feature repositories,
    /// taking edition and inherited values from the feature value store. Its error messages are
    /// fixed English text, unlike ABP, which takes them from its localization source.
    /// </summary>
    public class AbpTenantManager<TTenant, TUser>
        where TTenant : AbpTenant<TUser>
        where TUser : AbpUserBase
    {
        protected IRepository<TTenant> TenantRepository { get; }

        protected IRepository<TenantFeatureSetting, long> TenantFeatureRepository { get; }

        protected AbpFeatureValueStore<TTenant, TUser> FeatureValueStore { get; }

        protected IFeatureManager FeatureManager { get; }

        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        public AbpTenantManager(
            IRepository<TTenant> tenantRepository,
            IRepository<TenantFeatureSetting, long> tenantFeatureRepository,
            AbpFeatureValueStore<TTenant, TUser> featureValueStore,
            IFeatureManager featureManager,
            IUnitOfWorkManager unitOfWorkManager)
        {
            TenantRepository = tenantRepository;
            TenantFeatureRepository = tenantFeatureRepository;
            FeatureValueStore = featureValueStore;
            FeatureManager = featureManager;
            UnitOfWorkManager = unitOfWorkManager;
        }

        public virtual IQueryable<TTenant> Tenants => TenantRepository.GetAll();

        /// <summary>Adds the tenant and saves, so it has its id; the tenancy name must be free and one a log-in can name.</summary>
        public virtual async Task CreateAsync(TTenant tenant)
        {
            ValidateTenancyName(tenant.TenancyName);
            if (await TenantRepository.FirstOrDefaultAsync(t => t.TenancyName == tenant.TenancyName) != null)
            {
                throw new UserFriendlyException("Tenancy name " + tenant.TenancyName + " is already taken.");
            }

            await TenantRepository.InsertAsync(tenant);
            await UnitOfWorkManager.Current.SaveChangesAsync();
        }

        /// <summary>Saves the tenant in the current unit of work, or in one of its own when there is none.</summary>
        public virtual async Task UpdateAsync(TTenant tenant)
        {
            // This stub checks only the format of the name here, unlike ABP, whose UpdateAsync
            // also throws when another tenant already holds the tenancy name.
            ValidateTenancyName(tenant.TenancyName);
            await UnitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                await TenantRepository.UpdateAsync(tenant);
                await UnitOfWorkManager.Current.SaveChangesAsync();
            });
        }

        /// <summary>A tenancy name is a letter followed by at least one letter, digit, '-' or '_'.</summary>
        protected virtual void ValidateTenancyName(string tenancyName)
        {
            if (tenancyName == null || !Regex.IsMatch(tenancyName, "^[a-zA-Z][a-zA-Z0-9_-]+$"))
            {
                throw new UserFriendlyException("The tenancy name \"" + tenancyName + "\" is not valid: it starts with a letter and holds only letters, digits, '-' and '_' (two characters at least).");
            }
        }

        public virtual async Task DeleteAsync(TTenant tenant)
        {
            await TenantRepository.DeleteAsync(tenant);
            await UnitOfWorkManager.Current.SaveChangesAsync();
        }

        public virtual Task<TTenant> FindByIdAsync(int id)
        {
            return UnitOfWorkManager.WithUnitOfWorkAsync(() => TenantRepository.FirstOrDefaultAsync(id));
        }

        public virtual TTenant FindById(int id)
        {
            return TenantRepository.FirstOrDefault(id);
        }

        public virtual async Task<TTenant> GetByIdAsync(int id)
        {
            var tenant = await FindByIdAsync(id);
            if (tenant == null)
            {
                throw new AbpException("There is no tenant with id: " + id);
            }

            return tenant;
        }

        public virtual TTenant GetById(int id)
        {
            var tenant = FindById(id);
            if (tenant == null)
            {
                throw new AbpException("There is no tenant with id: " + id);
            }

            return tenant;
        }

        public virtual Task<TTenant> FindByTenancyNameAsync(string tenancyName)
        {
            return TenantRepository.FirstOrDefaultAsync(t => t.TenancyName == tenancyName);
        }

        /// <summary>The value of every defined feature for the tenant: its own, else its edition's, else the default.</summary>
        public virtual async Task<IReadOnlyList<NameValue>> GetFeatureValuesAsync(int tenantId)
        {
            var values = new List<NameValue>();
            foreach (var feature in FeatureManager.GetAll())
            {
                values.Add(new NameValue(feature.Name, await FeatureValueStore.GetValueOrNullAsync(tenantId, feature) ?? feature.DefaultValue));
            }

            return values;
        }

        public virtual IReadOnlyList<NameValue> GetFeatureValues(int tenantId)
        {
            return AsyncHelper.RunSync(() => GetFeatureValuesAsync(tenantId));
        }

        public virtual async Task SetFeatureValuesAsync(int tenantId, params NameValue[] values)
        {
            foreach (var value in values)
            {
                await SetFeatureValueAsync(tenantId, value.Name, value.Value);
            }
        }

        /// <summary>
        /// Stores the tenant's own value of the feature; a value equal to what the tenant would get
        /// anyway (its edition's, else the default) removes the tenant's own value instead.
        /// </summary>
        public virtual async Task SetFeatureValueAsync(int tenantId, string featureName, string value)
        {
            var feature = FeatureManager.Get(featureName);
            var tenant = await GetByIdAsync(tenantId);
            var inherited = (tenant.EditionId.HasValue ? await FeatureValueStore.GetEditionValueOrNullAsync(tenant.EditionId.Value, featureName) : null)
                            ?? feature.DefaultValue;

            using (UnitOfWorkManager.Current.SetTenantId(tenantId))
            {
                var setting = await TenantFeatureRepository.FirstOrDefaultAsync(f => f.TenantId == tenantId && f.Name == featureName);
                if (value == inherited)
                {
                    if (setting != null)
                    {
                        await TenantFeatureRepository.DeleteAsync(setting);
                    }
                }
                else if (setting == null)
                {
                    await TenantFeatureRepository.InsertAsync(new TenantFeatureSetting(tenantId, featureName, value));
                }
                else
                {
                    setting.Value = value;
                    await TenantFeatureRepository.UpdateAsync(setting);
                }

                await UnitOfWorkManager.Current.SaveChangesAsync();
            }
        }

        /// <summary>Removes the tenant's own feature values, so its edition's or the defaults apply.</summary>
        public virtual async Task ResetAllFeaturesAsync(int tenantId)
        {
            using (UnitOfWorkManager.Current.SetTenantId(tenantId))
            {
                await TenantFeatureRepository.DeleteAsync(f => f.TenantId == tenantId);
                await UnitOfWorkManager.Current.SaveChangesAsync();
            }
        }
    }
}
