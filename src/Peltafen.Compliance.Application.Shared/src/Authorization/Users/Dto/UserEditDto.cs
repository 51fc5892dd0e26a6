namespace Peltafen.Compliance.Authorization.Users.Dto
{
    /// <summary>
    /// A user as edited; Password is set only when it changes.
    /// </summary>
    public class UserEditDto
    {
        public long? Id { get; set; }

        public string Name { get; set; }

        public string Surname { get; set; }

        public string UserName { get; set; }

        public string EmailAddress { get; set; }

        public string Password { get; set; }

        public bool IsActive { get; set; }
    }

    /// <summary>
    /// A role of a listed user.
    /// </summary>
    public class UserListRoleDto
    {
        public int RoleId { get; set; }

        public string RoleName { get; set; }
    }

    /// <summary>
    /// One log-in attempt.
    /// </summary>
    public class UserLoginAttemptDto
    {
        public string TenancyName { get; set; }

        public string UserNameOrEmailAddress { get; set; }

        public string ClientIpAddress { get; set; }

        public string BrowserInfo { get; set; }

        public string Result { get; set; }

        public System.DateTime CreationTime { get; set; }
    }
}
