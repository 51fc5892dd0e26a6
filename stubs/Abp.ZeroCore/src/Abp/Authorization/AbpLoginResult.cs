// Stand-in for the Abp.ZeroCore package (not served here): the result of AbpLogInManager.LoginAsync.
using System.Security.Claims;
using Abp.Authorization.Users;
using Abp.MultiTenancy;

namespace Abp.Authorization
{
    public class AbpLoginResult<TTenant, TUser>
        where TTenant : AbpTenant<TUser>
        where TUser : AbpUserBase
    {
        public AbpLoginResultType Result { get; private set; }

        public TTenant Tenant { get; private set; }

        public TUser User { get; private set; }

        /// <summary>Claims of the logged-in user (Abp's user id, user name, tenant id, roles); null unless Success.</summary>
        public ClaimsIdentity Identity { get; private set; }

        public AbpLoginResult(AbpLoginResultType result, TTenant tenant = null, TUser user = null)
        {
            Result = result;
            Tenant = tenant;
            User = user;
        }

        public AbpLoginResult(TTenant tenant, TUser user, ClaimsIdentity identity)
            : this(AbpLoginResultType.Success, tenant, user)
        {
            Identity = identity;
        }
    }
}
