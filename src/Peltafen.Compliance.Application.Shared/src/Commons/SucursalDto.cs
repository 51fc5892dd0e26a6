using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Commons
{
    /// <summary>
    /// A branch of a company; one branch of each company is its headquarter.
    /// </summary>
    public class SucursalDto : EntityDto
    {
        public int EmpresaId { get; set; }

        public string Name { get; set; }

        public bool Headquarter { get; set; }

        public long? CountryId { get; set; }

        public long? StateId { get; set; }

        public long? CityId { get; set; }
    }
}
