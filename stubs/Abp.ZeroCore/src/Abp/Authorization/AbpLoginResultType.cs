// Stand-in for the Abp.ZeroCore package (not served here): the outcome of a log-in attempt.
namespace Abp.Authorization
{
    public enum AbpLoginResultType : byte
    {
        Success = 1,
        InvalidUserNameOrEmailAddress,
        InvalidPassword,
        UserIsNotActive,
        InvalidTenancyName,
        TenantIsNotActive,
        LockedOut
    }
}
