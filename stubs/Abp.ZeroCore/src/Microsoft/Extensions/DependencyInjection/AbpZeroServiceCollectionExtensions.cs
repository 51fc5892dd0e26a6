// Stand-in for the Abp.ZeroCore package (not served here): services.AddAbpIdentity<TTenant, TUser, TRole>(): ASP.NET Core Identity's core
// services (no cookie schemes) with Abp's stores and managers over the application's types.
using System;
using System.Linq;
using Abp.Application.Features;
using Abp.Authorization;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.MultiTenancy;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpZeroServiceCollectionExtensions
    {
        /// <summary>
        /// Registers (scoped) the Abp user and role stores and managers, the tenant and log-in
        /// managers, the permission checker, the feature value store and the claims principal
        /// factory for the given types. Each can then be swapped for the application's subclass
        /// with the AddAbpXxx&lt;T&gt;() methods of the returned builder.
        /// </summary>
        public static AbpIdentityBuilder AddAbpIdentity<TTenant, TUser, TRole>(this IServiceCollection services)
            where TTenant : AbpTenant<TUser>
            where TRole : AbpRole<TUser>, new()
            where TUser : AbpUser<TUser>
        {
            var builder = new AbpIdentityBuilder(services.AddIdentityCore<TUser>().AddRoles<TRole>(), typeof(TTenant));

            builder.AddAbpUserStore<AbpUserStore<TRole, TUser>>();
            builder.AddAbpRoleStore<AbpRoleStore<TRole, TUser>>();
            builder.AddAbpRoleManager<AbpRoleManager<TRole, TUser>>();
            builder.AddAbpUserManager<AbpUserManager<TRole, TUser>>();
            builder.AddAbpTenantManager<AbpTenantManager<TTenant, TUser>>();
            builder.AddAbpLogInManager<AbpLogInManager<TTenant, TRole, TUser>>();
            builder.AddPermissionChecker<PermissionChecker<TRole, TUser>>();
            builder.AddFeatureValueStore<AbpFeatureValueStore<TTenant, TUser>>();
            RegisterAs(services, typeof(AbpUserClaimsPrincipalFactory<TUser, TRole>), typeof(IUserClaimsPrincipalFactory<TUser>));

            return builder;
        }

        /// <summary>
        /// Registers the implementation (scoped) and points each of the given service types at it,
        /// replacing what they were registered as before.
        /// </summary>
        internal static void RegisterAs(IServiceCollection services, Type implementationType, params Type[] serviceTypes)
        {
            services.RemoveAll(implementationType);
            services.AddScoped(implementationType);

            foreach (var serviceType in serviceTypes.Where(t => t != implementationType))
            {
                services.RemoveAll(serviceType);
                services.AddScoped(serviceType, provider => provider.GetService(implementationType));
            }
        }
    }
}
