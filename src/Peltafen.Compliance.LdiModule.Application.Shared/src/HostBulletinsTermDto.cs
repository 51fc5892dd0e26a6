/*
 * A bulletin search term with its enabled flag and int Id.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.LdiModule
{
    public class HostBulletinsTermDto : EntityDto
    {
        public string Term { get; set; }

        public bool IsEnabled { get; set; }
    }
}
