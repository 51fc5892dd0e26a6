using System;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.MultiTenancy.Dto
{
    /// <summary>
    /// A tenant with its last successful log-in.
    /// </summary>
    public class TenantWithLastUsageDto : EntityDto
    {
        public bool HasLastSuccessfulLogin { get; set; }

        public DateTime? LastSuccessfulLoginAttemptTime { get; set; }

        public string LastSuccessfulLoginAttemptUserName { get; set; }
    }
}
