namespace Peltafen.Compliance.Friendships.Dto
{
    /// <summary>
    /// A friend of the current user.
    /// </summary>
    public class FriendDto
    {
        public long FriendUserId { get; set; }

        public int? FriendTenantId { get; set; }

        public string FriendUserName { get; set; }

        public string FriendTenancyName { get; set; }

        public int UnreadMessageCount { get; set; }
    }
}
