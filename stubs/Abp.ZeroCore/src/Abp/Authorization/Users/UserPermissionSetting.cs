// Stand-in for the Abp.ZeroCore package (not served here): a permission granted to or taken from one user.
namespace Abp.Authorization.Users
{
    public class UserPermissionSetting : PermissionSetting
    {
        public virtual long UserId { get; set; }
    }
}
