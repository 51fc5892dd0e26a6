// Stand-in for the Abp.ZeroCore package (not served here): the ASP.NET Core Identity role store over Abp repositories.
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Microsoft.AspNetCore.Identity;

namespace Abp.Authorization.Roles
{
    /// <summary>
    /// Abp's role store also implements role claims and role permissions; here RoleManager finds no
    /// claim store, so its SupportsRoleClaims is false.
    /// </summary>
    public class AbpRoleStore<TRole, TUser> :
        IRoleStore<TRole>,
        IQueryableRoleStore<TRole>
        where TRole : AbpRole<TUser>
        where TUser : AbpUser<TUser>
    {
        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        protected IRepository<TRole> RoleRepository { get; }

        public AbpRoleStore(IUnitOfWorkManager unitOfWorkManager, IRepository<TRole> roleRepository)
        {
            UnitOfWorkManager = unitOfWorkManager;
            RoleRepository = roleRepository;
        }

        public virtual IQueryable<TRole> Roles => RoleRepository.GetAll();

        /// <summary>
        /// Neither checks the cancellation token nor rejects a null role, as with every method
        /// here; Abp's store checks the token first and rejects a null role.
        /// </summary>
        public virtual async Task<IdentityResult> CreateAsync(TRole role, CancellationToken cancellationToken = default)
        {
            await RoleRepository.InsertAsync(role);
            await UnitOfWorkManager.Current.SaveChangesAsync();
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> UpdateAsync(TRole role, CancellationToken cancellationToken = default)
        {
            await RoleRepository.UpdateAsync(role);
            await UnitOfWorkManager.Current.SaveChangesAsync();
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> DeleteAsync(TRole role, CancellationToken cancellationToken = default)
        {
            await RoleRepository.DeleteAsync(role);
            await UnitOfWorkManager.Current.SaveChangesAsync();
            return IdentityResult.Success;
        }

        public virtual Task<string> GetRoleIdAsync(TRole role, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(role.Id.ToString());
        }

        public virtual Task<string> GetRoleNameAsync(TRole role, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(role.Name);
        }

        public virtual Task SetRoleNameAsync(TRole role, string roleName, CancellationToken cancellationToken = default)
        {
            role.Name = roleName;
            return Task.CompletedTask;
        }

        public virtual Task<string> GetNormalizedRoleNameAsync(TRole role, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(role.NormalizedName);
        }

        public virtual Task SetNormalizedRoleNameAsync(TRole role, string normalizedName, CancellationToken cancellationToken = default)
        {
            role.NormalizedName = normalizedName;
            return Task.CompletedTask;
        }

        public virtual async Task<TRole> FindByIdAsync(string roleId, CancellationToken cancellationToken = default)
        {
            if (!int.TryParse(roleId, out var id))
            {
                return null;
            }

            return await RoleRepository.FirstOrDefaultAsync(id);
        }

        public virtual Task<TRole> FindByNameAsync(string normalizedRoleName, CancellationToken cancellationToken = default)
        {
            return RoleRepository.FirstOrDefaultAsync(r => r.NormalizedName == normalizedRoleName);
        }

        public virtual void Dispose()
        {
        }
    }
}
