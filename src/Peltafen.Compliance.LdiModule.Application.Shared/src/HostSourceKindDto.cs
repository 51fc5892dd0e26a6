/*
 * Source kind: a code and a display legend with an int Id.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.LdiModule
{
    public class HostSourceKindDto : EntityDto
    {
        public string Code { get; set; }

        public string Legend { get; set; }
    }
}
