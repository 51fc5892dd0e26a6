namespace Peltafen.Compliance.Friendships.Cache
{
    /// <summary>
    /// A friend as kept in the cache, as CustomDtoMapper maps it to FriendDto.
    /// </summary>
    public class FriendCacheItem
    {
        public long FriendUserId { get; set; }

        public int? FriendTenantId { get; set; }

        public string FriendUserName { get; set; }

        public string FriendTenancyName { get; set; }

        public int UnreadMessageCount { get; set; }
    }
}
