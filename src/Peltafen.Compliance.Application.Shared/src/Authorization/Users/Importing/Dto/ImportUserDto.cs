namespace Peltafen.Compliance.Authorization.Users.Importing.Dto
{
    /// <summary>
    /// A user read from an import file.
    /// </summary>
    public class ImportUserDto
    {
        public string Name { get; set; }

        public string Surname { get; set; }

        public string UserName { get; set; }

        public string EmailAddress { get; set; }

        public string Password { get; set; }

        public string Exception { get; set; }
    }
}
