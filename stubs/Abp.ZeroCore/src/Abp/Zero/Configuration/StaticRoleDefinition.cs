// Stand-in for the Abp.ZeroCore package (not served here): a role defined in code that every tenant (or the host) gets.
using Abp.MultiTenancy;

namespace Abp.Zero.Configuration
{
    public class StaticRoleDefinition
    {
        public string RoleName { get; }

        public MultiTenancySides Side { get; }

        /// <summary>A role granting all permissions unless one is taken from it (the admin roles).</summary>
        public bool GrantAllPermissionsByDefault { get; }

        public StaticRoleDefinition(string roleName, MultiTenancySides side, bool grantAllPermissionsByDefault = false)
        {
            RoleName = roleName;
            Side = side;
            GrantAllPermissionsByDefault = grantAllPermissionsByDefault;
        }
    }
}
