namespace Peltafen.Compliance.Authorization.Roles
{
    /// <summary>
    /// Names of the roles that the host and every tenant get.
    /// </summary>
    public static class StaticRoleNames
    {
        public static class Host
        {
            public const string Admin = "Admin";
        }

        public static class Tenants
        {
            public const string Admin = "Admin";
        }
    }
}
