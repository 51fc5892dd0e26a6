namespace Peltafen.Compliance.Authorization.Users.Profile.Dto
{
    /// <summary>
    /// The current user's own profile as edited.
    /// </summary>
    public class CurrentUserProfileEditDto
    {
        public string Name { get; set; }

        public string Surname { get; set; }

        public string UserName { get; set; }

        public string EmailAddress { get; set; }

        public string PhoneNumber { get; set; }
    }
}
