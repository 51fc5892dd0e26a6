/*
 * Defines the SOS module's permissions for the ABP authorization system. There is one host-side
 * permission and a tenant-side root with child permissions under it. Each root is first looked up,
 * and an existing definition is reused instead of being created again. The tenant root depends on
 * the "Sos" feature.
 */
using Abp.Application.Features;
using Abp.Authorization;
using Abp.Localization;
using Abp.MultiTenancy;

namespace Peltafen.Compliance.SosModule
{
    public class SosAuthorizationProvider : AuthorizationProvider
    {
        /// <summary>
        /// Builds display text from the "Sos" localization source. Each permission passes its own
        /// name as the key.
        /// </summary>
        private static ILocalizableString L(string n)
        {
            return new LocalizableString(n, "Sos");
        }

        public override void SetPermissions(IPermissionDefinitionContext context)
        {
            //HOST-SIDE PERMISSIONS
            if (context.GetPermissionOrNull("Sos.Host") == null)
            {
                // This permission is marked host-only, so it is offered only on the host side and
                // not to tenants.
                context.CreatePermission("Sos.Host", L("Sos.Host"), multiTenancySides: MultiTenancySides.Host);
            }

            //TENANT-SIDE PERMISSIONS
            var sos = context.GetPermissionOrNull("Sos.Tenant") ?? context.CreatePermission("Sos.Tenant", L("Sos.Tenant"), multiTenancySides: MultiTenancySides.Tenant, featureDependency: new SimpleFeatureDependency("Sos"));

            // The management node only groups the approval, force-closure and deletion permissions
            // below it.
            var management = sos!.CreateChildPermission("Sos.Tenant.Management", L("Sos.Tenant.Management"), multiTenancySides: MultiTenancySides.Tenant);
            management!.CreateChildPermission("Sos.Tenant.Management.AlertApproval", L("Sos.Tenant.Management.AlertApproval"), multiTenancySides: MultiTenancySides.Tenant);
            management!.CreateChildPermission("Sos.Tenant.Management.AlertForceClosure", L("Sos.Tenant.Management.AlertForceClosure"), multiTenancySides: MultiTenancySides.Tenant);
            management!.CreateChildPermission("Sos.Tenant.Management.OperationDeletion", L("Sos.Tenant.Management.OperationDeletion"), multiTenancySides: MultiTenancySides.Tenant);

            sos!.CreateChildPermission("Sos.Tenant.ParametrizationManager", L("Sos.Tenant.ParametrizationManager"), multiTenancySides: MultiTenancySides.Tenant);
            // The name and localization key both come from this SosPermissions constant.
            sos!.CreateChildPermission(SosPermissions.TenantAlertsStartAlertAutomatically, L(SosPermissions.TenantAlertsStartAlertAutomatically), multiTenancySides: MultiTenancySides.Tenant);
        }
    }
}
