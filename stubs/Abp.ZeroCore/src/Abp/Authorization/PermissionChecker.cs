// Stand-in for the Abp.ZeroCore package (not served here): IPermissionChecker over the user manager's grants (user settings, then roles).
using System.Threading.Tasks;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Domain.Uow;
using Abp.Runtime.Session;
using Abp.Threading;

namespace Abp.Authorization
{
    public class PermissionChecker<TRole, TUser> : IPermissionChecker
        where TRole : AbpRole<TUser>, new()
        where TUser : AbpUser<TUser>
    {
        public IAbpSession AbpSession { get; set; }

        private readonly AbpUserManager<TRole, TUser> _userManager;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public PermissionChecker(AbpUserManager<TRole, TUser> userManager, IUnitOfWorkManager unitOfWorkManager)
        {
            _userManager = userManager;
            _unitOfWorkManager = unitOfWorkManager;
            AbpSession = NullAbpSession.Instance;
        }

        public virtual async Task<bool> IsGrantedAsync(string permissionName)
        {
            return AbpSession.UserId.HasValue && await IsGrantedAsync(AbpSession.ToUserIdentifier(), permissionName);
        }

        public virtual bool IsGranted(string permissionName)
        {
            return AsyncHelper.RunSync(() => IsGrantedAsync(permissionName));
        }

        public virtual async Task<bool> IsGrantedAsync(UserIdentifier user, string permissionName)
        {
            using (var uow = _unitOfWorkManager.Begin())
            {
                bool granted;
                using (_unitOfWorkManager.Current.SetTenantId(user.TenantId))
                {
                    granted = await _userManager.IsGrantedAsync(user.UserId, permissionName);
                }

                await uow.CompleteAsync();
                return granted;
            }
        }

        public virtual bool IsGranted(UserIdentifier user, string permissionName)
        {
            return AsyncHelper.RunSync(() => IsGrantedAsync(user, permissionName));
        }
    }
}
