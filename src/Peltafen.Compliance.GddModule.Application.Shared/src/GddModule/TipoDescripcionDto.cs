using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// A description type of a company.
    /// </summary>
    public class TipoDescripcionDto : EntityDto
    {
        public int EmpresaId { get; set; }

        public string Titulo { get; set; }
    }
}
