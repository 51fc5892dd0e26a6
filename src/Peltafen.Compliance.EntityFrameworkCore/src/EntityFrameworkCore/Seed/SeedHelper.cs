/*
 * Seeding runs in two passes. First, a short-lived context is built straight on the default
 * connection string and creates the schema. Then a unit of work, with ambient transactions
 * suppressed and tenant filters off, does the inserts through its own context. SeedHostDb seeds
 * the host admin (tenant null) first, then finds or creates the default tenant and seeds its admin
 * under that tenant's Id. Each insert is preceded by a lookup by name, so running it again over a
 * seeded database adds no second role, user or tenant.
 */
using System.Linq;
using System.Transactions;
using Abp.Authorization.Users;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.MultiTenancy;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization.Roles;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance.EntityFrameworkCore.Seed
{
    /// <summary>
    /// Creates the schema and what a first log-in needs: the host admin, the default tenant with
    /// its admin, and their static Admin roles (granted every permission by ComplianceCoreModule's
    /// static role definitions).
    /// </summary>
    public static class SeedHelper
    {
        public static void SeedHostDb(IIocResolver iocResolver, string hostAdminPassword, string tenantAdminPassword)
        {
            // The value is passed straight to UseNpgsql, so it has to be a full connection string
            // rather than a name.
            var connectionString = iocResolver.Resolve<IAbpStartupConfiguration>().DefaultNameOrConnectionString;
            using (var schemaContext = new ComplianceDbContext(new DbContextOptionsBuilder<ComplianceDbContext>().UseNpgsql(connectionString).Options))
            {
                // EnsureCreated builds the database and its tables only when the database is
                // missing; it does not migrate one that already exists.
                schemaContext.Database.EnsureCreated();
            }

            // Suppress keeps the inserts out of any ambient transaction. Disabling MayHaveTenant
            // and MustHaveTenant lets one context see both host rows (TenantId null) and the
            // default tenant's rows; the filters come back when the scope is disposed.
            using (var uowManager = iocResolver.ResolveAsDisposable<IUnitOfWorkManager>())
            using (var uow = uowManager.Object.Begin(TransactionScopeOption.Suppress))
            using (uowManager.Object.Current.DisableFilter(AbpDataFilters.MayHaveTenant, AbpDataFilters.MustHaveTenant))
            {
                var context = uowManager.Object.Current.GetDbContext<ComplianceDbContext>();

                SeedAdmin(context, null, hostAdminPassword);

                var tenant = context.Tenants.FirstOrDefault(t => t.TenancyName == AbpTenantBase.DefaultTenantName);
                if (tenant == null)
                {
                    tenant = new Tenant(AbpTenantBase.DefaultTenantName, AbpTenantBase.DefaultTenantName);
                    context.Tenants.Add(tenant);
                    // Saving here gives the new tenant its Id, which SeedAdmin needs for the
                    // tenant's role and user.
                    context.SaveChanges();
                }

                SeedAdmin(context, tenant.Id, tenantAdminPassword);
                uow.Complete();
            }
        }

        private static void SeedAdmin(ComplianceDbContext context, int? tenantId, string password)
        {
            // With tenantId null, EF Core's null semantics make this comparison match the host's
            // rows, whose TenantId is null.
            var role = context.Roles.FirstOrDefault(r => r.TenantId == tenantId && r.Name == StaticRoleNames.Tenants.Admin);
            if (role == null)
            {
                role = new Role(tenantId, StaticRoleNames.Tenants.Admin, StaticRoleNames.Tenants.Admin) { IsStatic = true };
                role.SetNormalizedName();
                context.Roles.Add(role);
                // The role is saved first so role.Id is set before the UserRole below refers to
                // it.
                context.SaveChanges();
            }

            var admin = context.Users.FirstOrDefault(u => u.TenantId == tenantId && u.UserName == AbpUserBase.AdminUserName);
            if (admin == null)
            {
                admin = new User
                {
                    TenantId = tenantId,
                    UserName = AbpUserBase.AdminUserName,
                    Name = "admin",
                    Surname = "admin",
                    EmailAddress = "admin@defaulttenant.com",
                    IsEmailConfirmed = true,
                    IsActive = true
                };
                // Identity's PasswordHasher stores a salted hash of the password, never the
                // password itself.
                admin.Password = new PasswordHasher<User>().HashPassword(admin, password);
                admin.SetNormalizedNames();
                context.Users.Add(admin);
                // The user is saved before the link so admin.Id is assigned.
                context.SaveChanges();
                // The role link is added only for a newly created admin; an admin that already
                // exists without the role stays without it.
                context.UserRoles.Add(new UserRole(tenantId, admin.Id, role.Id));
            }

            // This save writes the UserRole added above; when nothing new was added, there are no
            // pending changes to write.
            context.SaveChanges();
        }
    }
}
