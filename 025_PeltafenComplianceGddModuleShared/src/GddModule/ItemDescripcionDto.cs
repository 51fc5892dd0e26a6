using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// An item of a description type.
    /// </summary>
    public class ItemDescripcionDto : EntityDto
    {
    }
}
