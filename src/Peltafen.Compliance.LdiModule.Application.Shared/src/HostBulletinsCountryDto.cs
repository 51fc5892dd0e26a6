/*
 * Bulletin-search country with a code, a name and an enabled flag; EntityDto supplies the int Id.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.LdiModule
{
    public class HostBulletinsCountryDto : EntityDto
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public bool IsEnabled { get; set; }
    }
}
