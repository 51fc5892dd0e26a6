using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Commons
{
    /// <summary>
    /// A country.
    /// </summary>
    public class PaisDto : EntityDto<long>
    {
        public string Name { get; set; }
    }
}
