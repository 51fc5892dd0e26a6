/*
 * Builds the RO permission tree. A host-only root sits beside a tenant-only root, and the tenant
 * root exists only when the "RiesgoOperativo" feature is enabled. Under the tenant root hang a
 * configuration-manager permission and a risk-map permission, which has its own manager child.
 */
using Abp.Application.Features;
using Abp.Authorization;
using Abp.Localization;
using Abp.MultiTenancy;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// Application's authorization provider.
    /// Defines permissions for the application.
    /// </summary>
    public class RoAuthorizationProvider : AuthorizationProvider
    {
        /// <summary>
        /// Ties each permission's display name to the "RO" localization source registered by
        /// RoApplicationModule.
        /// </summary>
        private static ILocalizableString L(string n)
        {
            return new LocalizableString(n, "RO");
        }

        public override void SetPermissions(IPermissionDefinitionContext context)
        {
            // If a root permission with this name is already defined, that one is reused instead
            // of a second one being created.
            var host = context.GetPermissionOrNull("Ro.Host") ??
                       context.CreatePermission("Ro.Host", L("Ro.Host"), multiTenancySides: MultiTenancySides.Host);

            var tenant = context.GetPermissionOrNull("Ro.Tenant") ??
                       context.CreatePermission("Ro.Tenant", L("Ro.Tenant"), multiTenancySides: MultiTenancySides.Tenant, featureDependency: new SimpleFeatureDependency("RiesgoOperativo"));

            // Child permissions fall under the tenant root, so they also depend on the
            // "RiesgoOperativo" feature.
            var programAdmin = tenant.CreateChildPermission("Ro.Tenant.Configuration.Manager", L("Ro.Tenant.Configuration.Manager"), multiTenancySides: MultiTenancySides.Tenant);

            var riskMap = tenant.CreateChildPermission("Ro.Tenant.RiskMap", L("Ro.Tenant.RiskMap"), multiTenancySides: MultiTenancySides.Tenant);
            // Nested under RiskMap, so it sits below both RiskMap and the tenant root.
            riskMap.CreateChildPermission("Ro.Tenant.RiskMap.Manager", L("Ro.Tenant.RiskMap.Manager"), multiTenancySides: MultiTenancySides.Tenant);
        }
    }
}
