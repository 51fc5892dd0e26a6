using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Commons
{
    /// <summary>
    /// A branch of a company.
    /// </summary>
    public class SucursalDto : EntityDto
    {
        public string Name { get; set; }
    }
}
