// Stand-in for the Abp.ZeroCore package (not served here): the ASP.NET Core Identity user store over Abp repositories.
// Every write is saved at once in the current unit of work, so the entity has its id afterwards.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abp.Authorization.Roles;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Linq;
using Microsoft.AspNetCore.Identity;

namespace Abp.Authorization.Users
{
    /// <summary>
    /// Covers fewer Identity interfaces than Abp's store, which also handles logins, claims,
    /// security stamps, phone numbers, two-factor and tokens; with no security-stamp store,
    /// UserManager reports SupportsUserSecurityStamp false and does not update stamps.
    /// </summary>
    public class AbpUserStore<TRole, TUser> :
        IUserStore<TUser>,
        IQueryableUserStore<TUser>,
        IUserPasswordStore<TUser>,
        IUserEmailStore<TUser>,
        IUserRoleStore<TUser>,
        IUserLockoutStore<TUser>
        where TRole : AbpRole<TUser>
        where TUser : AbpUser<TUser>
    {
        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        protected IRepository<TUser, long> UserRepository { get; }

        protected IRepository<TRole> RoleRepository { get; }

        protected IRepository<UserRole, long> UserRoleRepository { get; }

        public IAsyncQueryableExecuter AsyncQueryableExecuter { get; set; }

        public AbpUserStore(
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<TUser, long> userRepository,
            IRepository<TRole> roleRepository,
            IRepository<UserRole, long> userRoleRepository)
        {
            UnitOfWorkManager = unitOfWorkManager;
            UserRepository = userRepository;
            RoleRepository = roleRepository;
            UserRoleRepository = userRoleRepository;
            AsyncQueryableExecuter = NullAsyncQueryableExecuter.Instance;
        }

        public virtual IQueryable<TUser> Users => UserRepository.GetAll();

        protected virtual Task SaveChangesAsync()
        {
            // Saves every time; Abp's store saves only while its AutoSaveChanges flag is on, as it
            // is by default, and a unit of work is open.
            return UnitOfWorkManager.Current.SaveChangesAsync();
        }

        #region IUserStore

        /// <summary>
        /// Neither checks the cancellation token nor rejects a null user, as with every method
        /// here; Abp's store does both.
        /// </summary>
        public virtual async Task<IdentityResult> CreateAsync(TUser user, CancellationToken cancellationToken = default)
        {
            await UserRepository.InsertAsync(user);
            await SaveChangesAsync();
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> UpdateAsync(TUser user, CancellationToken cancellationToken = default)
        {
            await UserRepository.UpdateAsync(user);
            await SaveChangesAsync();
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> DeleteAsync(TUser user, CancellationToken cancellationToken = default)
        {
            await UserRepository.DeleteAsync(user);
            await SaveChangesAsync();
            return IdentityResult.Success;
        }

        public virtual Task<string> GetUserIdAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.Id.ToString());
        }

        public virtual Task<string> GetUserNameAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.UserName);
        }

        public virtual Task SetUserNameAsync(TUser user, string userName, CancellationToken cancellationToken = default)
        {
            user.UserName = userName;
            return Task.CompletedTask;
        }

        public virtual Task<string> GetNormalizedUserNameAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.NormalizedUserName);
        }

        public virtual Task SetNormalizedUserNameAsync(TUser user, string normalizedName, CancellationToken cancellationToken = default)
        {
            user.NormalizedUserName = normalizedName;
            return Task.CompletedTask;
        }

        public virtual async Task<TUser> FindByIdAsync(string userId, CancellationToken cancellationToken = default)
        {
            if (!long.TryParse(userId, out var id))
            {
                return null;
            }

            return await UserRepository.FirstOrDefaultAsync(id);
        }

        public virtual Task<TUser> FindByNameAsync(string normalizedUserName, CancellationToken cancellationToken = default)
        {
            return UserRepository.FirstOrDefaultAsync(u => u.NormalizedUserName == normalizedUserName);
        }

        #endregion

        #region IUserPasswordStore

        public virtual Task SetPasswordHashAsync(TUser user, string passwordHash, CancellationToken cancellationToken = default)
        {
            user.Password = passwordHash;
            return Task.CompletedTask;
        }

        public virtual Task<string> GetPasswordHashAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.Password);
        }

        public virtual Task<bool> HasPasswordAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.Password != null);
        }

        #endregion

        #region IUserEmailStore

        public virtual Task SetEmailAsync(TUser user, string email, CancellationToken cancellationToken = default)
        {
            user.EmailAddress = email;
            return Task.CompletedTask;
        }

        public virtual Task<string> GetEmailAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.EmailAddress);
        }

        public virtual Task<bool> GetEmailConfirmedAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.IsEmailConfirmed);
        }

        public virtual Task SetEmailConfirmedAsync(TUser user, bool confirmed, CancellationToken cancellationToken = default)
        {
            user.IsEmailConfirmed = confirmed;
            return Task.CompletedTask;
        }

        public virtual Task<TUser> FindByEmailAsync(string normalizedEmail, CancellationToken cancellationToken = default)
        {
            return UserRepository.FirstOrDefaultAsync(u => u.NormalizedEmailAddress == normalizedEmail);
        }

        public virtual Task<string> GetNormalizedEmailAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.NormalizedEmailAddress);
        }

        public virtual Task SetNormalizedEmailAsync(TUser user, string normalizedEmail, CancellationToken cancellationToken = default)
        {
            user.NormalizedEmailAddress = normalizedEmail;
            return Task.CompletedTask;
        }

        #endregion

        #region IUserRoleStore

        public virtual async Task AddToRoleAsync(TUser user, string normalizedRoleName, CancellationToken cancellationToken = default)
        {
            var role = await RoleRepository.FirstOrDefaultAsync(r => r.NormalizedName == normalizedRoleName);
            if (role == null)
            {
                throw new AbpException("There is no role named " + normalizedRoleName);
            }

            if (await UserRoleRepository.FirstOrDefaultAsync(ur => ur.UserId == user.Id && ur.RoleId == role.Id) != null)
            {
                return;
            }

            await UserRoleRepository.InsertAsync(new UserRole(user.TenantId, user.Id, role.Id));
            await SaveChangesAsync();
        }

        public virtual async Task RemoveFromRoleAsync(TUser user, string normalizedRoleName, CancellationToken cancellationToken = default)
        {
            var role = await RoleRepository.FirstOrDefaultAsync(r => r.NormalizedName == normalizedRoleName);
            if (role == null)
            {
                return;
            }

            await UserRoleRepository.DeleteAsync(ur => ur.UserId == user.Id && ur.RoleId == role.Id);
            await SaveChangesAsync();
        }

        public virtual async Task<IList<string>> GetRolesAsync(TUser user, CancellationToken cancellationToken = default)
        {
            // Lists only roles given to the user directly; Abp's store also returns roles given to
            // the organization units the user belongs to.
            var query = from userRole in UserRoleRepository.GetAll()
                        join role in RoleRepository.GetAll() on userRole.RoleId equals role.Id
                        where userRole.UserId == user.Id
                        select role.Name;

            return await AsyncQueryableExecuter.ToListAsync(query);
        }

        public virtual async Task<bool> IsInRoleAsync(TUser user, string normalizedRoleName, CancellationToken cancellationToken = default)
        {
            var query = from userRole in UserRoleRepository.GetAll()
                        join role in RoleRepository.GetAll() on userRole.RoleId equals role.Id
                        where userRole.UserId == user.Id && role.NormalizedName == normalizedRoleName
                        select userRole.Id;

            return await AsyncQueryableExecuter.AnyAsync(query);
        }

        public virtual async Task<IList<TUser>> GetUsersInRoleAsync(string normalizedRoleName, CancellationToken cancellationToken = default)
        {
            var query = from userRole in UserRoleRepository.GetAll()
                        join role in RoleRepository.GetAll() on userRole.RoleId equals role.Id
                        join user in UserRepository.GetAll() on userRole.UserId equals user.Id
                        where role.NormalizedName == normalizedRoleName
                        select user;

            return await AsyncQueryableExecuter.ToListAsync(query);
        }

        #endregion

        #region IUserLockoutStore

        public virtual Task<DateTimeOffset?> GetLockoutEndDateAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.LockoutEndDateUtc.HasValue
                ? new DateTimeOffset(DateTime.SpecifyKind(user.LockoutEndDateUtc.Value, DateTimeKind.Utc))
                : (DateTimeOffset?)null);
        }

        public virtual Task SetLockoutEndDateAsync(TUser user, DateTimeOffset? lockoutEnd, CancellationToken cancellationToken = default)
        {
            user.LockoutEndDateUtc = lockoutEnd?.UtcDateTime;
            return Task.CompletedTask;
        }

        public virtual Task<int> IncrementAccessFailedCountAsync(TUser user, CancellationToken cancellationToken = default)
        {
            user.AccessFailedCount++;
            return Task.FromResult(user.AccessFailedCount);
        }

        public virtual Task ResetAccessFailedCountAsync(TUser user, CancellationToken cancellationToken = default)
        {
            user.AccessFailedCount = 0;
            return Task.CompletedTask;
        }

        public virtual Task<int> GetAccessFailedCountAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.AccessFailedCount);
        }

        public virtual Task<bool> GetLockoutEnabledAsync(TUser user, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(user.IsLockoutEnabled);
        }

        public virtual Task SetLockoutEnabledAsync(TUser user, bool enabled, CancellationToken cancellationToken = default)
        {
            user.IsLockoutEnabled = enabled;
            return Task.CompletedTask;
        }

        #endregion

        public virtual void Dispose()
        {
        }
    }
}
