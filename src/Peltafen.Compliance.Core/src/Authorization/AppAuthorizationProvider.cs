using Abp.Authorization;
using Abp.Localization;
using Abp.MultiTenancy;

namespace Peltafen.Compliance.Authorization
{
    /// <summary>
    /// Defines the permissions that the application's own services require (the modules define
    /// theirs in their own providers). Display names come from the "Compliance" source.
    /// </summary>
    public class AppAuthorizationProvider : AuthorizationProvider
    {
        /// <summary>
        /// ABP rejects a permission name defined twice, so no name here may also be defined by
        /// another provider. A parent must exist before its children are created from it.
        /// </summary>
        public override void SetPermissions(IPermissionDefinitionContext context)
        {
            var pages = context.CreatePermission(AppPermissions.Pages, L("Pages"));

            // Tenant management is host-only. Each child repeats the Host side because
            // CreateChildPermission defaults to both sides rather than taking its parent's.
            var tenants = pages.CreateChildPermission(AppPermissions.Pages_Tenants, L("Tenants"), multiTenancySides: MultiTenancySides.Host);
            tenants.CreateChildPermission(AppPermissions.Pages_Tenants_Create, L("CreatingNewTenant"), multiTenancySides: MultiTenancySides.Host);
            tenants.CreateChildPermission(AppPermissions.Pages_Tenants_Edit, L("EditingTenant"), multiTenancySides: MultiTenancySides.Host);
            tenants.CreateChildPermission(AppPermissions.Pages_Tenants_Delete, L("DeletingTenant"), multiTenancySides: MultiTenancySides.Host);
            tenants.CreateChildPermission(AppPermissions.Pages_Tenants_ChangeFeatures, L("ChangingFeatures"), multiTenancySides: MultiTenancySides.Host);

            // Named by literal and not by an AppPermissions constant, so any check for it must use
            // exactly this string.
            pages.CreateChildPermission("Pages.Tenant.Dashboard", L("Dashboard"), multiTenancySides: MultiTenancySides.Tenant);

            // With no side given, Administration is visible to both host and tenants.
            var administration = pages.CreateChildPermission(AppPermissions.Pages_Administration, L("Administration"));

            var organizationUnits = administration.CreateChildPermission(AppPermissions.Pages_Administration_OrganizationUnits, L("OrganizationUnits"));
            organizationUnits.CreateChildPermission(AppPermissions.Pages_Administration_OrganizationUnits_ManageOrganizationTree, L("ManagingOrganizationTree"));
            organizationUnits.CreateChildPermission(AppPermissions.Pages_Administration_OrganizationUnits_ManageMembers, L("ManagingMembers"));
            organizationUnits.CreateChildPermission(AppPermissions.Pages_Administration_OrganizationUnits_ManageRoles, L("ManagingRoles"));

            administration.CreateChildPermission(AppPermissions.Pages_Administration_WebhookSubscription, L("WebhookSubscriptions"));
            administration.CreateChildPermission("Pages.Administration.Parametrization", L("Parametrization"));
            // This host-only child sits under a parent that tenants can also see.
            administration.CreateChildPermission("Pages.Administration.Host.Settings", L("Settings"), multiTenancySides: MultiTenancySides.Host);

            // Created on the context, so this is a root beside Pages and not one of its children.
            var maintenance = context.CreatePermission("Host.Maintenance", L("Maintenance"), multiTenancySides: MultiTenancySides.Host);
            maintenance.CreateChildPermission("Host.Maintenance.DangerZone", L("DangerZone"), multiTenancySides: MultiTenancySides.Host);

            var agent = context.CreatePermission("Agent.Permissions", L("Agent"));
            agent.CreateChildPermission("Agent.Permissions.TaskLog.Viewer", L("TaskLogViewer"));

            context.CreatePermission("Commons.Parametrization", L("CommonsParametrization"));

            var data = context.CreatePermission("Data", L("Data"));
            var capture = data.CreateChildPermission("Data.Capture", L("DataCapture"));
            capture.CreateChildPermission("Data.Capture.Import", L("DataCaptureImport"));
            data.CreateChildPermission("Data.Configuration", L("DataConfiguration"));
            data.CreateChildPermission("Data.DynForm.Manage", L("DynamicForms"));

            var people = context.CreatePermission("People.Permissions", L("People"));
            people.CreateChildPermission("People.Permissions.Edit", L("PeopleEdit"));
            // Grants are stored by permission name, so this string must stay as spelled or
            // existing grants are detached.
            people.CreateChildPermission("People.Permissions.CorporateStrucure.Edit", L("CorporateStructureEdit"));
            people.CreateChildPermission("People.Permissions.Domicilios.Edit", L("DomiciliosEdit"));
            people.CreateChildPermission("People.Permissions.PersonActividad.Edit", L("PersonActividadEdit"));
            people.CreateChildPermission("People.Permissions.ManageIdentificationType", L("ManageIdentificationType"));

            // The constant serves both as the name and as the localization key, so the Compliance
            // source needs an entry with that exact text.
            var customers = people.CreateChildPermission(AppPermissions.PeopleCustomers, L(AppPermissions.PeopleCustomers));
            customers.CreateChildPermission("People.Permissions.Customers.Edit", L("CustomersEdit"));
            customers.CreateChildPermission("People.Permissions.Customers.Documents.Edit", L("CustomerDocumentsEdit"));
            var kyc = customers.CreateChildPermission("People.Permissions.Customers.Kyc", L("Kyc"));
            kyc.CreateChildPermission("People.Permissions.Customers.Kyc.Edit", L("KycEdit"));

            var suppliers = people.CreateChildPermission("People.Permissions.Suppliers", L("Suppliers"));
            suppliers.CreateChildPermission("People.Permissions.Suppliers.Edit", L("SuppliersEdit"));
            suppliers.CreateChildPermission("People.Permissions.Suppliers.BankAccounts.Edit", L("SupplierBankAccountsEdit"));
            suppliers.CreateChildPermission("People.Permissions.Suppliers.Documents.Edit", L("SupplierDocumentsEdit"));
            // As with customers, the name doubles as the localization key.
            suppliers.CreateChildPermission(AppPermissions.PeopleSuppliersExternal, L(AppPermissions.PeopleSuppliersExternal));

            var riskMatrix = context.CreatePermission("RiskMatrixModule", L("RiskMatrix"));
            riskMatrix.CreateChildPermission("RiskMatrixModule.Manage", L("RiskMatrixManage"));

            var tft = context.CreatePermission("TFTModule", L("TFTModule"));
            tft.CreateChildPermission("TFTModule.Administrator", L("TFTModuleAdministrator"));
            tft.CreateChildPermission("TFTModule.DocumentEditor", L("TFTModuleDocumentEditor"));
            tft.CreateChildPermission("TFTModule.DocumentPublisher", L("TFTModuleDocumentPublisher"));
            tft.CreateChildPermission("TFTModule.DocumentValidator", L("TFTModuleDocumentValidator"));
            tft.CreateChildPermission("TFTModule.Reader", L("TFTModuleReader"));

            // Defined as a root, so granting Pages or any other parent does not place it under
            // them.
            context.CreatePermission(AppPermissions.WorkflowsModule.Manage, L("WorkflowsManage"));
        }

        private static ILocalizableString L(string name)
        {
            return new LocalizableString(name, ComplianceConsts.LocalizationSourceName);
        }
    }
}
