using Abp.Application.Features;
using Abp.Authorization;
using Abp.Localization;
using Abp.MultiTenancy;

namespace Peltafen.Compliance.Pyc.Application
{
    /// <summary>
    /// Defines the permissions that the Pyc services (and the document services that serve Pyc's
    /// chapters) require: "PycModule" with its administrator and reader children.
    /// </summary>
    public class PycAuthorizationProvider : AuthorizationProvider
    {
        private static ILocalizableString L(string name)
        {
            return new LocalizableString(name, "Pyc");
        }

        public override void SetPermissions(IPermissionDefinitionContext context)
        {
            // The root depends on the module's feature, so a tenant without it is granted none of
            // the children.
            var pyc = context.CreatePermission("PycModule", L("PycModule"), multiTenancySides: MultiTenancySides.Tenant, featureDependency: new SimpleFeatureDependency("App.PycModule"));
            pyc.CreateChildPermission("PycModule.Administrator", L("PycModuleAdministrator"), multiTenancySides: MultiTenancySides.Tenant);
            pyc.CreateChildPermission("PycModule.Reader", L("PycModuleReader"), multiTenancySides: MultiTenancySides.Tenant);
        }
    }
}
