namespace Peltafen.Compliance.Data
{
    /// <summary>
    /// The names of the columns most tables share.
    /// </summary>
    public static class CommonColumnNames
    {
        public const string Id = "Id";

        public const string TenantId = "TenantId";

        public const string CreationTime = "CreationTime";

        public const string CreatorUserId = "CreatorUserId";
    }
}
