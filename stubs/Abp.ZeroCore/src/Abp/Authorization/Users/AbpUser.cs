// Stand-in for the Abp.ZeroCore package (not served here): the generic user entity that the project's User derives from.
namespace Abp.Authorization.Users
{
    public abstract class AbpUser<TUser> : AbpUserBase
        where TUser : AbpUser<TUser>
    {
    }
}
