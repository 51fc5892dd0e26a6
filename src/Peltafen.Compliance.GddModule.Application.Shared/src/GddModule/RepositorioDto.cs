using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// A data repository of a company.
    /// </summary>
    public class RepositorioDto : EntityDto
    {
        public int EmpresaId { get; set; }

        public string Descripcion { get; set; }
    }
}
