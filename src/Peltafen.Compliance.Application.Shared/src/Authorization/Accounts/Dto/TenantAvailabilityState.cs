/*
 * States a tenant lookup can report; values start at 1, so the default 0 matches no member.
 */
namespace Peltafen.Compliance.Authorization.Accounts.Dto
{
    public enum TenantAvailabilityState
    {
        Available = 1,
        InActive = 2,
        NotFound = 3
    }
}
