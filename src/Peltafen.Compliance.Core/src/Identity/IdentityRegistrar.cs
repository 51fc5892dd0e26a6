/*
 * Registers ABP's identity services for the application's Tenant, User and Role types, together
 * with the application's own managers, stores, permission checker and feature value store. The
 * IdentityBuilder is returned so the caller can add further identity settings.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Authorization.Roles;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Editions;
using Peltafen.Compliance.Features;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance.Identity
{
    /// <summary>
    /// Registers the users, roles, tenants and their managers with the host's services.
    /// </summary>
    public static class IdentityRegistrar
    {
        public static IdentityBuilder Register(IServiceCollection services)
        {
            // AddLogging only adds logging services that are not yet registered, so a second call
            // elsewhere does no harm.
            services.AddLogging();
            return services.AddAbpIdentity<Tenant, User, Role>()
                .AddAbpTenantManager<TenantManager>()
                .AddAbpUserManager<UserManager>()
                .AddAbpRoleManager<RoleManager>()
                .AddAbpEditionManager<EditionManager>()
                .AddAbpUserStore<UserStore>()
                .AddAbpRoleStore<RoleStore>()
                .AddAbpLogInManager<LogInManager>()
                .AddPermissionChecker<PermissionChecker>()
                .AddFeatureValueStore<FeatureValueStore>();
        }
    }
}
