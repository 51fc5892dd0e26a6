using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Authorization.Users.Dto
{
    /// <summary>
    /// A user's id and display name (name and surname).
    /// </summary>
    public class UserNameDto : EntityDto<long>
    {
        public string UserDisplayName { get; set; }
    }
}
