using Abp.Authorization;
using Abp.Localization;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Defines the permissions that the Gdd services require: "Gdd" and its child
    /// "Gdd.Administration".
    /// </summary>
    public class GddAuthorizationProvider : AuthorizationProvider
    {
        private static ILocalizableString L(string name)
        {
            return new LocalizableString(name, "Compliance");
        }

        public override void SetPermissions(IPermissionDefinitionContext context)
        {
            var gdd = context.CreatePermission("Gdd", L("Gdd"));
            gdd.CreateChildPermission("Gdd.Administration", L("Gdd.Administration"));
        }
    }
}
