using Abp.Authorization;
using Abp.Domain.Uow;
using Peltafen.Compliance.Authorization.Roles;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.Authorization
{
    /// <summary>
    /// Closes ABP's generic permission checker over this application's Role and User types.
    /// </summary>
    public class PermissionChecker : PermissionChecker<Role, User>
    {
        public PermissionChecker(UserManager userManager, IUnitOfWorkManager unitOfWorkManager)
            : base(userManager, unitOfWorkManager)
        {
        }
    }
}
