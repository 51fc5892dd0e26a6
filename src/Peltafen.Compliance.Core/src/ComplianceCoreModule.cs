/*
 * ABP module of the core layer. Before initialization it turns multi-tenancy on, binds module
 * zero's entity types to the program's Tenant, Role and User, declares the static admin roles,
 * configures localization and adds the People setting provider. On initialization it registers
 * this assembly's classes by convention.
 */
using Abp.AutoMapper;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Abp.MultiTenancy;
using Abp.Zero;
using Abp.Zero.Configuration;
using Peltafen.Compliance.Authorization.Roles;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Localization;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance
{
    [DependsOn(
        typeof(ComplianceCoreSharedModule),
        typeof(AbpZeroCoreModule),
        typeof(AbpAutoMapperModule))]
    public class ComplianceCoreModule : AbpModule
    {
        public override void PreInitialize()
        {
            Configuration.MultiTenancy.IsEnabled = true;
            Configuration.Modules.Zero().EntityTypes.Tenant = typeof(Tenant);
            Configuration.Modules.Zero().EntityTypes.Role = typeof(Role);
            Configuration.Modules.Zero().EntityTypes.User = typeof(User);
            // One admin role is declared on the host side and one on the tenant side, and each is
            // granted all permissions by default.
            Configuration.Modules.Zero().RoleManagement.StaticRoles.Add(new StaticRoleDefinition(StaticRoleNames.Host.Admin, MultiTenancySides.Host, grantAllPermissionsByDefault: true));
            Configuration.Modules.Zero().RoleManagement.StaticRoles.Add(new StaticRoleDefinition(StaticRoleNames.Tenants.Admin, MultiTenancySides.Tenant, grantAllPermissionsByDefault: true));
            ComplianceLocalizationConfigurer.Configure(Configuration.Localization);
            Configuration.Settings.Providers.Add<People.PeopleSettingProvider>();
        }

        public override void Initialize()
        {
            // Convention registration is what makes this assembly's domain services, such as
            // DocumentManager and UserPolicy, resolvable by dependency injection.
            IocManager.RegisterAssemblyByConvention(typeof(ComplianceCoreModule).GetAssembly());
        }
    }
}
