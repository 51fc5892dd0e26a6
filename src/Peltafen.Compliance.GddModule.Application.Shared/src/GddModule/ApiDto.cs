using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// An API call of a company.
    /// </summary>
    public class ApiDto : EntityDto
    {
        public int EmpresaId { get; set; }

        public string Nombre { get; set; }

        public string Descripcion { get; set; }

        public string LlamadaApi { get; set; }
    }
}
