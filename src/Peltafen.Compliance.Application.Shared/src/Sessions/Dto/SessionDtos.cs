using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Sessions.Dto
{
    /// <summary>
    /// The tenant of the current session.
    /// </summary>
    public class TenantLoginInfoDto : EntityDto
    {
        public string TenancyName { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// The user of the current session.
    /// </summary>
    public class UserLoginInfoDto : EntityDto<long>
    {
        public string Name { get; set; }

        public string Surname { get; set; }

        public string UserName { get; set; }

        public string EmailAddress { get; set; }
    }

    /// <summary>
    /// A tenant the host admin worked with lately.
    /// </summary>
    public class RecentTenant
    {
        public int Id { get; set; }

        public string TenancyName { get; set; }

        public string Name { get; set; }
    }
}
