/*
 * Identity user store bound to the program's Role and User types. It adds no behavior of its own
 * and hands the unit-of-work manager and the user, role and user-role repositories to
 * AbpUserStore.
 */
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Peltafen.Compliance.Authorization.Roles;

namespace Peltafen.Compliance.Authorization.Users
{
    public class UserStore : AbpUserStore<Role, User>
    {
        public UserStore(
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<User, long> userRepository,
            IRepository<Role> roleRepository,
            IRepository<UserRole, long> userRoleRepository)
            : base(unitOfWorkManager, userRepository, roleRepository, userRoleRepository)
        {
        }
    }
}
