/*
 * Declares the module's permission tree in two branches. The host branch is a "Cho.Host" root with
 * settings and report permissions beneath it, and it only applies on the host side. The tenant
 * branch is a "Cho" root gated by the "Cho" feature, with batch configuration permissions nested
 * two levels below it. Each root is looked up first, so a root that is already defined is reused
 * rather than created again.
 */
using Abp.Application.Features;
using Abp.Authorization;
using Abp.Configuration.Startup;
using Abp.Localization;
using Abp.MultiTenancy;

namespace Peltafen.Compliance.ChoModule
{
    /// <summary>
    /// Application's authorization provider.
    /// Defines permissions for the application.
    /// </summary>
    public class ChoAuthorizationProvider : AuthorizationProvider
    {
        /// <summary>
        /// Every display name is resolved from the "Cho" localization source, using the permission
        /// name itself as the key.
        /// </summary>
        private static ILocalizableString L(string name)
        {
            return new LocalizableString(name, "Cho");
        }

        public override void SetPermissions(IPermissionDefinitionContext context)
        {
            #region Host

            // Reuses an existing "Cho.Host" definition when there is one, so its children attach
            // to that root.
            var host = context.GetPermissionOrNull("Cho.Host") ??
                       context.CreatePermission("Cho.Host",
                           L("Cho.Host"),
                           multiTenancySides: MultiTenancySides.Host);
            
            #region Setting 

            host.CreateChildPermission("Cho.Host.Settings",
                L("Cho.Host.Settings"),
                multiTenancySides: MultiTenancySides.Host);
            #endregion

            host.CreateChildPermission("Cho.Host.Rpt_Other_Countries",
                L("Cho.Host.Rpt_Other_Countries"),
                multiTenancySides: MultiTenancySides.Host);
            
            

            #endregion
            #region Tenants

            // The feature dependency hides this root and its descendants from tenants that do not
            // have the "Cho" feature enabled.
            var pages = context.GetPermissionOrNull("Cho") ?? context.CreatePermission(
                "Cho",
                L("Cho"),
                multiTenancySides: MultiTenancySides.Tenant, featureDependency: new SimpleFeatureDependency("Cho"));
            // The child names use the "Cho.Tenant." prefix even though the root is just "Cho".
            var batchConfig = pages.CreateChildPermission("Cho.Tenant.BatchConfig",
                L("Cho.Tenant.BatchConfig"),
                multiTenancySides: MultiTenancySides.Tenant);
            // Both of these permissions sit under BatchConfig, so they appear beneath it in the
            // tree.
            batchConfig.CreateChildPermission("Cho.Tenant.BatchConfigDetails",
                L("Cho.Tenant.BatchConfigDetails"),
                multiTenancySides: MultiTenancySides.Tenant);
            batchConfig.CreateChildPermission("Cho.Tenant.PersonBatchControlRecord",
                L("Cho.Tenant.PersonBatchControlRecord"),
                multiTenancySides: MultiTenancySides.Tenant);

            
            #endregion

        }
    }
}
