using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.LdiModule.Host
{
    /// <summary>
    /// A row of the host sources list.
    /// </summary>
    public class HostSourceListOutput : EntityDto
    {
    }
}
