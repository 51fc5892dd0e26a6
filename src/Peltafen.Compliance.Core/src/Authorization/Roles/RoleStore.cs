using Abp.Authorization.Roles;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.Authorization.Roles
{
    /// <summary>
    /// Role store over ABP's base, bound to this program's Role and User types.
    /// </summary>
    public class RoleStore : AbpRoleStore<Role, User>
    {
        public RoleStore(IUnitOfWorkManager unitOfWorkManager, IRepository<Role> roleRepository)
            : base(unitOfWorkManager, roleRepository)
        {
        }
    }
}
