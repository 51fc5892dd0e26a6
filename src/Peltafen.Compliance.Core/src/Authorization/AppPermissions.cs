namespace Peltafen.Compliance.Authorization
{
    /// <summary>
    /// Names of the application's permissions that the code refers to by constant; they are
    /// defined, with the ones named by literal, in AppAuthorizationProvider.
    /// </summary>
    public static class AppPermissions
    {
        /// <summary>
        /// These values are the stored permission names. Changing one detaches existing grants, and
        /// it must still match what AppAuthorizationProvider defines.
        /// </summary>
        public const string Pages = "Pages";

        public const string Pages_Tenants = "Pages.Tenants";
        public const string Pages_Tenants_Create = "Pages.Tenants.Create";
        public const string Pages_Tenants_Edit = "Pages.Tenants.Edit";
        public const string Pages_Tenants_Delete = "Pages.Tenants.Delete";
        public const string Pages_Tenants_ChangeFeatures = "Pages.Tenants.ChangeFeatures";

        public const string Pages_Administration = "Pages.Administration";

        public const string Pages_Administration_OrganizationUnits = "Pages.Administration.OrganizationUnits";
        public const string Pages_Administration_OrganizationUnits_ManageOrganizationTree = "Pages.Administration.OrganizationUnits.ManageOrganizationTree";
        public const string Pages_Administration_OrganizationUnits_ManageMembers = "Pages.Administration.OrganizationUnits.ManageMembers";
        public const string Pages_Administration_OrganizationUnits_ManageRoles = "Pages.Administration.OrganizationUnits.ManageRoles";

        public const string Pages_Administration_WebhookSubscription = "Pages.Administration.WebhookSubscription";

        /// <summary>
        /// Both values are also used as localization keys by AppAuthorizationProvider.
        /// </summary>
        public const string PeopleCustomers = "People.Permissions.Customers";
        public const string PeopleSuppliersExternal = "People.Permissions.Suppliers.External";

        /// <summary>
        /// The nested class only groups the constant in code. The permission tree is built by
        /// AppAuthorizationProvider, where this name is a root.
        /// </summary>
        public static class WorkflowsModule
        {
            public const string Manage = "WorkflowsModule.Manage";
        }
    }
}
