namespace Peltafen.Compliance.Authorization.Users.Delegation.Dto
{
    /// <summary>
    /// A delegation of the current user's account to another user for a period.
    /// </summary>
    public class CreateUserDelegationDto
    {
        public long TargetUserId { get; set; }

        public System.DateTime StartTime { get; set; }

        public System.DateTime EndTime { get; set; }
    }
}
