// Stand-in for the Abp.ZeroCore package (not served here): the module of users, roles, tenants, editions and their managers.
using System;
using Abp.Dependency;
using Abp.Modules;
using Abp.MultiTenancy;
using Abp.Reflection.Extensions;
using Abp.Zero.Configuration;

namespace Abp.Zero
{
    /// <summary>
    /// Registers the configuration, the setting store and the tenant store. The managers, stores,
    /// permission checker and feature value store are generic over the application's types and
    /// are registered by services.AddAbpIdentity&lt;TTenant, TUser, TRole&gt;() in the host.
    /// The application's core module must set Configuration.Modules.Zero().EntityTypes in its
    /// PreInitialize.
    /// </summary>
    [DependsOn(typeof(AbpKernelModule))]
    public class AbpZeroCoreModule : AbpModule
    {
        public override void PreInitialize()
        {
            IocManager.Register<IRoleManagementConfig, RoleManagementConfig>();
            IocManager.Register<IAbpZeroEntityTypes, AbpZeroEntityTypes>();
            IocManager.Register<IAbpZeroConfig, AbpZeroConfig>();
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(AbpZeroCoreModule).GetAssembly());

            var entityTypes = IocManager.Resolve<IAbpZeroEntityTypes>();
            if (entityTypes.Tenant == null || entityTypes.User == null)
            {
                throw new AbpException("Set Configuration.Modules.Zero().EntityTypes.Tenant/User/Role in the PreInitialize of the application's core module.");
            }

            IocManager.Register(
                typeof(ITenantStore),
                typeof(TenantStore<,>).MakeGenericType(entityTypes.Tenant, entityTypes.User),
                DependencyLifeStyle.Transient);
        }
    }
}
