using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Users.Dto
{
    /// <summary>
    /// A user as a workflow lists it for choosing: id and names.
    /// </summary>
    public class UserDto : EntityDto<long>
    {
        public string Name { get; set; }

        public string Surname { get; set; }

        public string EmailAddress { get; set; }
    }
}
