// Stand-in for the Abp.ZeroCore package (not served here): IPermissionManager.GetPermissionsFromNamesByValidating.
using System.Collections.Generic;
using System.Linq;
using Abp.Runtime.Validation;

namespace Abp.Authorization
{
    public static class PermissionManagerExtensions
    {
        /// <summary>The permissions of the given names; throws if a name is not defined.</summary>
        public static IEnumerable<Permission> GetPermissionsFromNamesByValidating(this IPermissionManager permissionManager, IEnumerable<string> permissionNames)
        {
            var permissions = new List<Permission>();
            var undefined = new List<string>();

            foreach (var name in permissionNames)
            {
                var permission = permissionManager.GetPermissionOrNull(name);
                if (permission == null)
                {
                    undefined.Add(name);
                }
                else
                {
                    permissions.Add(permission);
                }
            }

            if (undefined.Any())
            {
                throw new AbpValidationException("There are undefined permissions: " + string.Join(", ", undefined));
            }

            return permissions;
        }
    }
}
