using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Authorization.Users.Dto
{
    /// <summary>
    /// A user as shown in lists and beside the records it created or handles.
    /// </summary>
    public class UserListDto : EntityDto<long>
    {
        public string Name { get; set; }

        public string Surname { get; set; }

        public string UserName { get; set; }

        public string EmailAddress { get; set; }

        public bool IsActive { get; set; }
    }
}
