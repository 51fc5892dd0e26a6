/*
 * Creates tenants together with their static roles and admin user, extending ABP's tenant manager
 * with the application's role and user managers, password hasher and emailer.
 * CreateWithAdminUserAsync first runs CheckEditionAsync. It then opens its own unit of work,
 * inserts the tenant, and switches that unit of work to the new tenant to create the roles and the
 * admin user. Finally it may send the activation mail and completes. An error raised before
 * completion rolls back the tenant, roles and user together.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Abp.Application.Features;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.IdentityFramework;
using Abp.Localization;
using Abp.MultiTenancy;
using Abp.Runtime.Security;
using Abp.UI;
using Microsoft.AspNetCore.Identity;
using Peltafen.Compliance.Authorization.Roles;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Features;

namespace Peltafen.Compliance.MultiTenancy
{
    public class TenantManager : AbpTenantManager<Tenant, User>
    {
        /// <summary>
        /// Set by property injection; the constructor assigns the null manager so that GetString
        /// and CheckErrors have one to call before that happens.
        /// </summary>
        public ILocalizationManager LocalizationManager { get; set; }

        private readonly RoleManager _roleManager;
        private readonly UserManager _userManager;
        private readonly IPasswordHasher<User> _passwordHasher;
        private readonly IUserEmailer _userEmailer;

        public TenantManager(
            IRepository<Tenant> tenantRepository,
            IRepository<TenantFeatureSetting, long> tenantFeatureRepository,
            FeatureValueStore featureValueStore,
            IFeatureManager featureManager,
            IUnitOfWorkManager unitOfWorkManager,
            RoleManager roleManager,
            UserManager userManager,
            IPasswordHasher<User> passwordHasher,
            IUserEmailer userEmailer)
            : base(tenantRepository, tenantFeatureRepository, featureValueStore, featureManager, unitOfWorkManager)
        {
            _roleManager = roleManager;
            _userManager = userManager;
            _passwordHasher = passwordHasher;
            _userEmailer = userEmailer;
            LocalizationManager = NullLocalizationManager.Instance;
        }

        /// <summary>
        /// Creates the tenant, its static roles (the admin role granted every tenant permission) and
        /// its admin user, in a transaction of its own, and returns the new tenant's id. An empty
        /// admin password gets a random one. The connection string is stored encrypted.
        /// </summary>
        public async Task<int> CreateWithAdminUserAsync(
            string tenancyName,
            string name,
            string adminPassword,
            string adminEmailAddress,
            string connectionString,
            bool isActive,
            int? editionId,
            bool shouldChangePasswordOnNextLogin,
            bool sendActivationEmail,
            DateTime? subscriptionEndDate,
            bool isInTrialPeriod,
            string emailActivationLink,
            string firstName = null,
            string lastName = null,
            string razonSocial = null,
            string domicilio = null,
            string pais = null,
            string provincia = null,
            string ciudad = null,
            string comuna = null,
            string codigoPostal = null,
            string telefono = null,
            string mail = null,
            string web = null,
            string sector = null,
            string moneda = null,
            string domicilioFiscal = null,
            string documentoFiscal = null,
            string condicionIva = null,
            bool granContribuyente = false,
            string contactoNombre = null,
            string contactoApellido = null,
            string contactoMail = null,
            string contactoCargo = null,
            bool esPep = false,
            bool isTemplate = false)
        {
            // Runs before the unit of work opens, so a trial tenant without an edition fails
            // before anything is written.
            await CheckEditionAsync(editionId, isInTrialPeriod);

            int newTenantId;
            // RequiresNew gives the creation a transaction apart from any the caller has open,
            // committed only by CompleteAsync below.
            using (var uow = UnitOfWorkManager.Begin(TransactionScopeOption.RequiresNew))
            {
                // The subscription end date is stored in UTC, and the connection string is stored
                // as null when empty or encrypted with ABP's string cipher otherwise.
                var tenant = new Tenant(tenancyName, name)
                {
                    IsActive = isActive,
                    EditionId = editionId,
                    SubscriptionEndDateUtc = subscriptionEndDate?.ToUniversalTime(),
                    IsInTrialPeriod = isInTrialPeriod,
                    ConnectionString = connectionString.IsNullOrEmpty() ? null : SimpleStringCipher.Instance.Encrypt(connectionString),
                    IsTemplate = isTemplate,
                    RazonSocial = razonSocial,
                    Domicilio = domicilio,
                    Pais = pais,
                    Provincia = provincia,
                    Ciudad = ciudad,
                    Comuna = comuna,
                    CodigoPostal = codigoPostal,
                    Telefono = telefono,
                    Mail = mail,
                    Web = web,
                    Sector = sector,
                    Moneda = moneda,
                    DomicilioFiscal = domicilioFiscal,
                    DocumentoFiscal = documentoFiscal,
                    CondicionIva = condicionIva,
                    GranContribuyente = granContribuyente,
                    ContactoNombre = contactoNombre,
                    ContactoApellido = contactoApellido,
                    ContactoMail = contactoMail,
                    ContactoCargo = contactoCargo,
                    EsPep = esPep
                };

                await CreateAsync(tenant);
                // The id read here, assigned by the insert, scopes every later step.
                newTenantId = tenant.Id;

                // The tenant filter points at the new tenant until this block ends, so roles and
                // the user are created and looked up there rather than in the caller's tenant.
                using (UnitOfWorkManager.Current.SetTenantId(newTenantId))
                {
                    (await _roleManager.CreateStaticRoles(newTenantId)).CheckErrors(LocalizationManager);

                    // Single requires exactly one admin role among the roles now visible, which
                    // CreateStaticRoles must have made; finding none or several throws.
                    var adminRole = _roleManager.Roles.Single(r => r.Name == StaticRoleNames.Tenants.Admin);
                    await _roleManager.GrantAllPermissionsAsync(adminRole);

                    // A null or empty password is replaced by a random one, which is then hashed
                    // and, if a mail goes out, sent in it.
                    if (adminPassword.IsNullOrEmpty())
                    {
                        adminPassword = await _userManager.CreateRandomPassword();
                    }

                    // Name and Surname fall back to the admin user name when not given; the e-mail
                    // counts as confirmed unless an activation mail is to be sent.
                    var adminUser = new User
                    {
                        TenantId = newTenantId,
                        UserName = AbpUserBase.AdminUserName,
                        Name = firstName.IsNullOrEmpty() ? AbpUserBase.AdminUserName : firstName,
                        Surname = lastName.IsNullOrEmpty() ? AbpUserBase.AdminUserName : lastName,
                        EmailAddress = adminEmailAddress,
                        IsActive = true,
                        IsEmailConfirmed = !sendActivationEmail,
                        ShouldChangePasswordOnNextLogin = shouldChangePasswordOnNextLogin
                    };
                    // Password receives the hash, never the plain text; the plain value remains
                    // only in the local variable for the mail.
                    adminUser.Password = _passwordHasher.HashPassword(adminUser, adminPassword);

                    (await _userManager.CreateAsync(adminUser)).CheckErrors(LocalizationManager);
                    (await _userManager.AddToRoleAsync(adminUser, adminRole.Name)).CheckErrors(LocalizationManager);

                    if (sendActivationEmail)
                    {
                        // The new confirmation code is saved before the mail is sent, so the link
                        // in the mail matches a stored code.
                        adminUser.SetNewEmailConfirmationCode();
                        await UnitOfWorkManager.Current.SaveChangesAsync();
                        await _userEmailer.SendEmailActivationLinkAsync(adminUser, emailActivationLink, adminPassword);
                    }
                }

                // Commits the tenant, roles, admin user and role link; leaving the block without
                // this call discards them.
                await uow.CompleteAsync();
            }

            return newTenantId;
        }

        /// <summary>
        /// A tenant in its trial period must have an edition.
        /// </summary>
        public Task CheckEditionAsync(int? editionId, bool isInTrialPeriod)
        {
            // Example: isInTrialPeriod true with editionId null throws the localized error, while
            // true with an edition, or false with or without one, passes.
            if (isInTrialPeriod && !editionId.HasValue)
            {
                throw new UserFriendlyException(LocalizationManager.GetString(ComplianceConsts.LocalizationSourceName, "TrialWithoutEditionErrorMessage"));
            }

            return Task.CompletedTask;
        }
    }
}
