/*
 * Declares the Ldi permission tree for ABP authorization: a host-side root with settings and
 * sources children, and a tenant-side root split into an API branch and a UI branch. Both roots
 * are looked up first and created only when absent, and every child is attached to whichever root
 * instance was obtained. The API permissions each carry a feature dependency, while the UI branch
 * declares none of its own.
 */
using Abp.Application.Features;
using Abp.Authorization;
using Abp.Localization;
using Abp.MultiTenancy;

namespace Peltafen.Compliance.LdiModule
{
    public class LdiAuthorizationProvider : AuthorizationProvider
    {
        /// <summary>
        /// Wraps a permission name as a localizable string in the "Ldi" source, so each
        /// permission's display text is looked up with its own name as the key.
        /// </summary>
        private static ILocalizableString L(string name)
        {
            return new LocalizableString(name, "Ldi");
        }

        public override void SetPermissions(IPermissionDefinitionContext context)
        {
            // Reuses an "Ldi.Host" definition already registered in the context, otherwise creates
            // it limited to the host side; the children below attach to whichever instance this
            // returns.
            var ldi = context.GetPermissionOrNull("Ldi.Host")
                         ?? context.CreatePermission(
                             "Ldi.Host",
                             L("Ldi.Host"),
                             multiTenancySides: MultiTenancySides.Host
                         );

            ldi.CreateChildPermission(
                "Ldi.Host.Settings",
                L("Ldi.Host.Settings"),
                multiTenancySides: MultiTenancySides.Host
            );

            ldi.CreateChildPermission(
                "Ldi.Host.Sources",
                L("Ldi.Host.Sources"),
                multiTenancySides: MultiTenancySides.Host
            );

            // Same get-or-create pattern for the tenant root; the tenant side and the "Ldi"
            // feature dependency given here apply only when this call is the one that creates it.
            var ldiTenant = context.GetPermissionOrNull("Ldi.Tenant")
                             ?? context.CreatePermission(
                                 "Ldi.Tenant",
                                 L("Ldi.Tenant"),
                                 multiTenancySides: MultiTenancySides.Tenant,
                                 featureDependency: new SimpleFeatureDependency(new[]
                                 {
                                     "Ldi"
                                 })
            );

            // Each API permission names its own feature, moving from the general SaaS API feature
            // here to a separate feature for each of the two permissions below.
            var ldiTenantApi = ldiTenant.CreateChildPermission(
                "Ldi.Tenant.Api",
                L("Ldi.Tenant.Api"),
                multiTenancySides: MultiTenancySides.Tenant,
                featureDependency: new SimpleFeatureDependency(new[]
                {
                    "Ldi.SaaSApi"
                })
            );

            ldiTenantApi.CreateChildPermission(
                "Ldi.Tenant.Api.Evaluate",
                L("Ldi.Tenant.Api.Evaluate"),
                multiTenancySides: MultiTenancySides.Tenant,
                featureDependency: new SimpleFeatureDependency(new[]
                {
                    "Ldi.SaaSApi.Compliance"
                })
            );

            ldiTenantApi.CreateChildPermission(
                "Ldi.Tenant.Api.SourcesSearch",
                L("Ldi.Tenant.Api.SourcesSearch"),
                multiTenancySides: MultiTenancySides.Tenant,
                featureDependency: new SimpleFeatureDependency(new[]
                {
                    "Ldi.SaaSApi.Externals"
                })
            );

            // The UI branch and its three children declare no feature dependency of their own and
            // are limited to the tenant side.
            var ldiTenantUi = ldiTenant.CreateChildPermission(
                "Ldi.Tenant.Ui",
                L("Ldi.Tenant.Ui"),
                multiTenancySides: MultiTenancySides.Tenant
            );

            ldiTenantUi.CreateChildPermission(
                "Ldi.Tenant.Ui.Config",
                L("Ldi.Tenant.Ui.Config"),
                multiTenancySides: MultiTenancySides.Tenant
            );

            ldiTenantUi.CreateChildPermission(
                "Ldi.Tenant.Ui.Search",
                L("Ldi.Tenant.Ui.Search"),
                multiTenancySides: MultiTenancySides.Tenant
            );

            ldiTenantUi.CreateChildPermission(
                "Ldi.Tenant.Ui.Evaluations",
                L("Ldi.Tenant.Ui.Evaluations"),
                multiTenancySides: MultiTenancySides.Tenant
            );
        }
    }
}
