/*
 * Region within a bulletin-search country, linked to its parent through CountryId, with a code, a
 * name and an enabled flag.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.LdiModule
{
    public class HostBulletinsCountryRegionDto : EntityDto
    {
        public int CountryId { get; set; }

        public string Code { get; set; }

        public string Name { get; set; }

        public bool IsEnabled { get; set; }
    }
}
