using Abp.Authorization;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Microsoft.AspNetCore.Identity;
using Peltafen.Compliance.Authorization.Roles;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance.Authorization
{
    /// <summary>
    /// Binds ABP's login manager to this application's Tenant, Role and User types. All login
    /// behaviour comes from the base class.
    /// </summary>
    public class LogInManager : AbpLogInManager<Tenant, Role, User>
    {
        public LogInManager(
            UserManager userManager,
            IRepository<Tenant> tenantRepository,
            IRepository<UserLoginAttempt, long> userLoginAttemptRepository,
            IUnitOfWorkManager unitOfWorkManager,
            IUserClaimsPrincipalFactory<User> claimsPrincipalFactory)
            : base(userManager, tenantRepository, userLoginAttemptRepository, unitOfWorkManager, claimsPrincipalFactory)
        {
        }
    }
}
