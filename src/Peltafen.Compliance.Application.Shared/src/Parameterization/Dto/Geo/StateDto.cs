using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Parameterization.Dto.Geo
{
    /// <summary>
    /// Read model for a state, keyed by long, linked to its country by an int CountryId.
    /// </summary>
    public class StateDto : EntityDto<long>
    {
        public string Name { get; set; }
        public int CountryId { get; set; }
    }
}
