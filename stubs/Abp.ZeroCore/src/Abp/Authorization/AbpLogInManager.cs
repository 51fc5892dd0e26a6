// Stand-in for the Abp.ZeroCore package (not served here): log-in by user name or email, password and tenancy name; every attempt is recorded
// as a UserLoginAttempt.
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Transactions;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Microsoft.AspNetCore.Identity;

namespace Abp.Authorization
{
    public class AbpLogInManager<TTenant, TRole, TUser>
        where TTenant : AbpTenant<TUser>
        where TRole : AbpRole<TUser>, new()
        where TUser : AbpUser<TUser>
    {
        protected AbpUserManager<TRole, TUser> UserManager { get; }

        protected IRepository<TTenant> TenantRepository { get; }

        protected IRepository<UserLoginAttempt, long> UserLoginAttemptRepository { get; }

        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        protected IUserClaimsPrincipalFactory<TUser> ClaimsPrincipalFactory { get; }

        public AbpLogInManager(
            AbpUserManager<TRole, TUser> userManager,
            IRepository<TTenant> tenantRepository,
            IRepository<UserLoginAttempt, long> userLoginAttemptRepository,
            IUnitOfWorkManager unitOfWorkManager,
            IUserClaimsPrincipalFactory<TUser> claimsPrincipalFactory)
        {
            UserManager = userManager;
            TenantRepository = tenantRepository;
            UserLoginAttemptRepository = userLoginAttemptRepository;
            UnitOfWorkManager = unitOfWorkManager;
            ClaimsPrincipalFactory = claimsPrincipalFactory;
        }

        /// <param name="tenancyName">Empty for a host user.</param>
        public virtual async Task<AbpLoginResult<TTenant, TUser>> LoginAsync(string userNameOrEmailAddress, string plainPassword, string tenancyName = null)
        {
            // Only the name is checked here; the real LoginAsync also throws ArgumentNullException
            // for an empty password.
            if (string.IsNullOrWhiteSpace(userNameOrEmailAddress))
            {
                throw new ArgumentNullException(nameof(userNameOrEmailAddress));
            }

            AbpLoginResult<TTenant, TUser> result;
            using (var uow = UnitOfWorkManager.Begin())
            {
                result = await LoginInternalAsync(userNameOrEmailAddress, plainPassword, tenancyName);
                await uow.CompleteAsync();
            }

            await SaveLoginAttemptAsync(result, userNameOrEmailAddress);
            return result;
        }

        protected virtual async Task<AbpLoginResult<TTenant, TUser>> LoginInternalAsync(string userNameOrEmailAddress, string plainPassword, string tenancyName)
        {
            // The tenant comes only from tenancyName; when multi-tenancy is disabled, the real
            // manager logs users into the default tenant instead.
            TTenant tenant = null;
            if (!string.IsNullOrWhiteSpace(tenancyName))
            {
                using (UnitOfWorkManager.Current.SetTenantId(null))
                {
                    tenant = await TenantRepository.FirstOrDefaultAsync(t => t.TenancyName == tenancyName);
                }

                if (tenant == null)
                {
                    return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.InvalidTenancyName);
                }

                if (!tenant.IsActive)
                {
                    return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.TenantIsNotActive, tenant);
                }
            }

            var tenantId = tenant?.Id;
            using (UnitOfWorkManager.Current.SetTenantId(tenantId))
            {
                var user = await UserManager.FindByNameOrEmailAsync(tenantId, userNameOrEmailAddress);
                if (user == null)
                {
                    return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.InvalidUserNameOrEmailAddress, tenant);
                }

                if (await UserManager.IsLockedOutAsync(user))
                {
                    return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.LockedOut, tenant, user);
                }

                if (!await UserManager.CheckPasswordAsync(user, plainPassword))
                {
                    // Returns InvalidPassword even when this failure locks the user out; the real
                    // manager then reports LockedOut.
                    await UserManager.AccessFailedAsync(user);

                    return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.InvalidPassword, tenant, user);
                }

                await UserManager.ResetAccessFailedCountAsync(user);

                if (!user.IsActive)
                {
                    return new AbpLoginResult<TTenant, TUser>(AbpLoginResultType.UserIsNotActive, tenant, user);
                }

                var principal = await ClaimsPrincipalFactory.CreateAsync(user);
                return new AbpLoginResult<TTenant, TUser>(tenant, user, principal.Identity as ClaimsIdentity);
            }
        }

        protected virtual async Task SaveLoginAttemptAsync(AbpLoginResult<TTenant, TUser> result, string userNameOrEmailAddress)
        {
            using (var uow = UnitOfWorkManager.Begin(TransactionScopeOption.Suppress))
            {
                var tenantId = result.Tenant?.Id;
                using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    // Stores only the tenant, the name and the result; the real attempt also
                    // records the tenancy name, user id, client IP address, client name and
                    // browser info.
                    await UserLoginAttemptRepository.InsertAsync(new UserLoginAttempt
                    {
                        TenantId = tenantId,
                        UserNameOrEmailAddress = userNameOrEmailAddress,
                        Result = result.Result
                    });

                    await UnitOfWorkManager.Current.SaveChangesAsync();
                }

                await uow.CompleteAsync();
            }
        }
    }
}
