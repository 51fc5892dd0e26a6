// Stand-in for the Abp.ZeroCore package (not served here): a permission granted to or taken from one role.
namespace Abp.Authorization.Roles
{
    public class RolePermissionSetting : PermissionSetting
    {
        public virtual int RoleId { get; set; }
    }
}
