// Stand-in for the Abp.ZeroCore package (not served here): the user manager: ASP.NET Core Identity's UserManager plus Abp's lookups by
// UserIdentifier, permission grants and organization unit membership, all through Abp repositories.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Features;
using Abp.Authorization.Roles;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Linq;
using Abp.MultiTenancy;
using Abp.Organizations;
using Abp.Runtime.Session;
using Abp.Threading;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Abp.Authorization.Users
{
    public class AbpUserManager<TRole, TUser> : UserManager<TUser>
        where TRole : AbpRole<TUser>, new()
        where TUser : AbpUser<TUser>
    {
        public IAbpSession AbpSession { get; set; }

        public IAsyncQueryableExecuter AsyncQueryableExecuter { get; set; }

        protected AbpRoleManager<TRole, TUser> RoleManager { get; }

        protected IPermissionManager PermissionManager { get; }

        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        protected IIocResolver IocResolver { get; }

        protected IRepository<UserPermissionSetting, long> UserPermissionSettingRepository { get; }

        protected IRepository<OrganizationUnit, long> OrganizationUnitRepository { get; }

        protected IRepository<UserOrganizationUnit, long> UserOrganizationUnitRepository { get; }

        public AbpUserManager(
            AbpRoleManager<TRole, TUser> roleManager,
            AbpUserStore<TRole, TUser> store,
            IOptions<IdentityOptions> optionsAccessor,
            IPasswordHasher<TUser> passwordHasher,
            IEnumerable<IUserValidator<TUser>> userValidators,
            IEnumerable<IPasswordValidator<TUser>> passwordValidators,
            ILookupNormalizer keyNormalizer,
            IdentityErrorDescriber errors,
            IServiceProvider services,
            ILogger<UserManager<TUser>> logger,
            IPermissionManager permissionManager,
            IUnitOfWorkManager unitOfWorkManager,
            IIocResolver iocResolver,
            IRepository<UserPermissionSetting, long> userPermissionSettingRepository,
            IRepository<OrganizationUnit, long> organizationUnitRepository,
            IRepository<UserOrganizationUnit, long> userOrganizationUnitRepository)
            : base(store, optionsAccessor, passwordHasher, userValidators, passwordValidators, keyNormalizer, errors, services, logger)
        {
            RoleManager = roleManager;
            PermissionManager = permissionManager;
            UnitOfWorkManager = unitOfWorkManager;
            IocResolver = iocResolver;
            UserPermissionSettingRepository = userPermissionSettingRepository;
            OrganizationUnitRepository = organizationUnitRepository;
            UserOrganizationUnitRepository = userOrganizationUnitRepository;
            AbpSession = NullAbpSession.Instance;
            AsyncQueryableExecuter = NullAsyncQueryableExecuter.Instance;
        }

        /// <summary>A user created without a tenant gets the tenant of the current unit of work.</summary>
        public override Task<IdentityResult> CreateAsync(TUser user)
        {
            if (!user.TenantId.HasValue)
            {
                // Only the unit of work's tenant is used, so with none open the user stays a host
                // user; Abp's manager falls back to the session's tenant, and it first rejects a
                // duplicate user name or email.
                user.TenantId = UnitOfWorkManager.Current?.GetTenantId();
            }

            return base.CreateAsync(user);
        }

        #region Lookups

        public virtual async Task<TUser> FindByNameOrEmailAsync(int? tenantId, string userNameOrEmailAddress)
        {
            using (UnitOfWorkManager.Current.SetTenantId(tenantId))
            {
                var normalized = NormalizeName(userNameOrEmailAddress);
                return await AsyncQueryableExecuter.FirstOrDefaultAsync(
                    Users.Where(u => u.TenantId == tenantId && (u.NormalizedUserName == normalized || u.NormalizedEmailAddress == normalized)));
            }
        }

        public virtual async Task<TUser> GetUserByIdAsync(long userId)
        {
            var user = await FindByIdAsync(userId.ToString());
            if (user == null)
            {
                throw new AbpException("There is no user with id: " + userId);
            }

            return user;
        }

        public virtual TUser GetUserById(long userId)
        {
            return AsyncHelper.RunSync(() => GetUserByIdAsync(userId));
        }

        /// <summary>Finds the user of the identifier's tenant, in a unit of work of its own if none is open.</summary>
        public virtual async Task<TUser> GetUserOrNullAsync(UserIdentifier userIdentifier)
        {
            using (var uow = UnitOfWorkManager.Begin())
            {
                TUser user;
                using (UnitOfWorkManager.Current.SetTenantId(userIdentifier.TenantId))
                {
                    user = await FindByIdAsync(userIdentifier.UserId.ToString());
                }

                await uow.CompleteAsync();
                return user;
            }
        }

        public virtual TUser GetUserOrNull(UserIdentifier userIdentifier)
        {
            return AsyncHelper.RunSync(() => GetUserOrNullAsync(userIdentifier));
        }

        public virtual async Task<TUser> GetUserAsync(UserIdentifier userIdentifier)
        {
            var user = await GetUserOrNullAsync(userIdentifier);
            if (user == null)
            {
                throw new AbpException("There is no user: " + userIdentifier);
            }

            return user;
        }

        public virtual TUser GetUser(UserIdentifier userIdentifier)
        {
            return AsyncHelper.RunSync(() => GetUserAsync(userIdentifier));
        }

        #endregion

        #region Permissions

        /// <summary>
        /// Whether the user (of the current tenant) has the permission: undefined permissions,
        /// permissions of the other side (host/tenant) and, for tenant users, permissions whose
        /// features the tenant lacks are not granted; else the user's own setting decides, else any
        /// of its roles granting it.
        /// </summary>
        public virtual async Task<bool> IsGrantedAsync(long userId, string permissionName)
        {
            // An undefined permission gives false here; Abp's manager throws for it instead.
            var permission = PermissionManager.GetPermissionOrNull(permissionName);
            if (permission == null)
            {
                return false;
            }

            var user = await FindByIdAsync(userId.ToString());
            if (user == null)
            {
                return false;
            }

            return await IsGrantedAsync(user, permission);
        }

        public virtual bool IsGranted(long userId, string permissionName)
        {
            return AsyncHelper.RunSync(() => IsGrantedAsync(userId, permissionName));
        }

        public virtual async Task<bool> IsGrantedAsync(TUser user, Permission permission)
        {
            // The side comes from the user's own tenant; Abp's manager takes the side, and whether
            // to check features, from the current tenant of the unit of work or the session.
            var side = user.TenantId.HasValue ? MultiTenancySides.Tenant : MultiTenancySides.Host;
            if (!permission.MultiTenancySides.HasFlag(side))
            {
                return false;
            }

            if (user.TenantId.HasValue && permission.FeatureDependency != null)
            {
                using (var context = IocResolver.ResolveAsDisposable<FeatureDependencyContext>())
                {
                    context.Object.TenantId = user.TenantId;
                    if (!await permission.FeatureDependency.IsSatisfiedAsync(context.Object))
                    {
                        return false;
                    }
                }
            }

            // Reads the repository on each check; Abp's manager reads the user's grants from a
            // permission cache.
            var own = await UserPermissionSettingRepository.FirstOrDefaultAsync(s => s.UserId == user.Id && s.Name == permission.Name);
            if (own != null)
            {
                return own.IsGranted;
            }

            return await IsGrantedByRolesAsync(user, permission.Name);
        }

        protected virtual async Task<bool> IsGrantedByRolesAsync(TUser user, string permissionName)
        {
            foreach (var roleName in await GetRolesAsync(user))
            {
                var role = await RoleManager.FindByNameAsync(roleName);
                if (role != null && await RoleManager.IsGrantedAsync(role, permissionName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Leaves the user granted exactly the given permissions: a user setting is stored only where
        /// the wanted state differs from what the user's roles give.
        /// </summary>
        public virtual async Task SetGrantedPermissionsAsync(TUser user, IEnumerable<Permission> permissions)
        {
            var wanted = new HashSet<string>(permissions.Select(p => p.Name));
            var settings = await UserPermissionSettingRepository.GetAllListAsync(s => s.UserId == user.Id);

            foreach (var permission in PermissionManager.GetAllPermissions(false))
            {
                var isGranted = wanted.Contains(permission.Name);
                var byRoles = await IsGrantedByRolesAsync(user, permission.Name);
                var setting = settings.FirstOrDefault(s => s.Name == permission.Name);

                if (isGranted == byRoles)
                {
                    if (setting != null)
                    {
                        await UserPermissionSettingRepository.DeleteAsync(setting);
                    }
                }
                else if (setting == null)
                {
                    await UserPermissionSettingRepository.InsertAsync(new UserPermissionSetting
                    {
                        TenantId = user.TenantId,
                        UserId = user.Id,
                        Name = permission.Name,
                        IsGranted = isGranted
                    });
                }
                else if (setting.IsGranted != isGranted)
                {
                    setting.IsGranted = isGranted;
                    await UserPermissionSettingRepository.UpdateAsync(setting);
                }
            }

            await UnitOfWorkManager.Current.SaveChangesAsync();
        }

        #endregion

        #region Organization units

        public virtual async Task<List<OrganizationUnit>> GetOrganizationUnitsAsync(TUser user)
        {
            var query = from uou in UserOrganizationUnitRepository.GetAll()
                        join ou in OrganizationUnitRepository.GetAll() on uou.OrganizationUnitId equals ou.Id
                        where uou.UserId == user.Id
                        select ou;

            return await AsyncQueryableExecuter.ToListAsync(query);
        }

        /// <summary>Adds the user to the unit unless it is there already; both must exist (the user under the current tenant).</summary>
        public virtual async Task AddToOrganizationUnitAsync(long userId, long ouId)
        {
            var user = await FindByIdAsync(userId.ToString()) ?? throw new EntityNotFoundException(typeof(TUser), userId);
            await OrganizationUnitRepository.GetAsync(ouId);
            // Abp's manager also refuses to add the user past a maximum number of units per user,
            // taken from its settings; this stub sets no limit.
            if (await UserOrganizationUnitRepository.FirstOrDefaultAsync(uou => uou.UserId == userId && uou.OrganizationUnitId == ouId) != null)
            {
                return;
            }

            await UserOrganizationUnitRepository.InsertAsync(new UserOrganizationUnit(user.TenantId, userId, ouId));
            await UnitOfWorkManager.Current.SaveChangesAsync();
        }

        public virtual async Task RemoveFromOrganizationUnitAsync(long userId, long ouId)
        {
            await UserOrganizationUnitRepository.DeleteAsync(uou => uou.UserId == userId && uou.OrganizationUnitId == ouId);
            await UnitOfWorkManager.Current.SaveChangesAsync();
        }

        #endregion
    }
}
