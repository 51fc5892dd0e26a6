// Stand-in for the Abp.ZeroCore package (not served here): the IdentityBuilder that AddAbpIdentity returns, knowing the tenant type too.
using System;
using Microsoft.AspNetCore.Identity;

namespace Microsoft.Extensions.DependencyInjection
{
    public class AbpIdentityBuilder : IdentityBuilder
    {
        public Type TenantType { get; }

        public AbpIdentityBuilder(IdentityBuilder identityBuilder, Type tenantType)
            : base(identityBuilder.UserType, identityBuilder.RoleType, identityBuilder.Services)
        {
            TenantType = tenantType;
        }
    }
}
