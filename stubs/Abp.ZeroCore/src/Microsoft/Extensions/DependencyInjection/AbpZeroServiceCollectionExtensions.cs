// Stand-in for the Abp.ZeroCore package (not served here): services.AddAbpIdentity<TTenant, TUser, TRole>(): ASP.NET Core Identity's core
// services (no cookie schemes) with Abp's stores and managers over the application's types.
using System;
using System.Linq;
using Abp.Application.Editions;
using Abp.Application.Features;
using Abp.Authorization;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.MultiTenancy;
using Abp.Runtime.Security;
using Microsoft.AspNetCore.Identity;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpZeroServiceCollectionExtensions
    {
        /// <summary>
        /// Registers (scoped) the Abp user and role stores and managers, the tenant, edition and
        /// log-in managers, the permission checker, the feature value store and the claims
        /// principal factory for the given types. Each can then be swapped for the application's
        /// subclass with the AddAbpXxx&lt;T&gt;() methods of the returned builder.
        /// </summary>
        public static AbpIdentityBuilder AddAbpIdentity<TTenant, TUser, TRole>(this IServiceCollection services, Action<IdentityOptions> setupAction = null)
            where TTenant : AbpTenant<TUser>
            where TRole : AbpRole<TUser>, new()
            where TUser : AbpUser<TUser>
        {
            services.Configure<IdentityOptions>(options =>
            {
                options.ClaimsIdentity.UserIdClaimType = AbpClaimTypes.UserId;
                options.ClaimsIdentity.UserNameClaimType = AbpClaimTypes.UserName;
                options.ClaimsIdentity.RoleClaimType = AbpClaimTypes.Role;
            });

            var builder = new AbpIdentityBuilder(services.AddIdentityCore<TUser>(setupAction ?? (_ => { })).AddRoles<TRole>(), typeof(TTenant));

            builder.AddAbpUserStore<AbpUserStore<TRole, TUser>>();
            builder.AddAbpRoleStore<AbpRoleStore<TRole, TUser>>();
            builder.AddAbpRoleManager<AbpRoleManager<TRole, TUser>>();
            builder.AddAbpUserManager<AbpUserManager<TRole, TUser>>();
            builder.AddAbpTenantManager<AbpTenantManager<TTenant, TUser>>();
            builder.AddAbpEditionManager<AbpEditionManager>();
            builder.AddAbpLogInManager<AbpLogInManager<TTenant, TRole, TUser>>();
            builder.AddPermissionChecker<PermissionChecker<TRole, TUser>>();
            builder.AddFeatureValueStore<AbpFeatureValueStore<TTenant, TUser>>();
            builder.AddAbpUserClaimsPrincipalFactory<AbpUserClaimsPrincipalFactory<TUser, TRole>>();

            return builder;
        }

        /// <summary>
        /// Registers the implementation (scoped) and points each of the given service types at it,
        /// replacing what they were registered as before.
        /// </summary>
        internal static void RegisterAs(IServiceCollection services, Type implementationType, params Type[] serviceTypes)
        {
            Remove(services, implementationType);
            services.AddScoped(implementationType);

            foreach (var serviceType in serviceTypes.Where(t => t != implementationType))
            {
                Remove(services, serviceType);
                services.AddScoped(serviceType, provider => provider.GetService(implementationType));
            }
        }

        private static void Remove(IServiceCollection services, Type serviceType)
        {
            foreach (var descriptor in services.Where(d => d.ServiceType == serviceType).ToList())
            {
                services.Remove(descriptor);
            }
        }
    }
}
