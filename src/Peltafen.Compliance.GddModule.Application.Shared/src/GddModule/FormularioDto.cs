using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// A form of a module of a company, over a repository.
    /// </summary>
    public class FormularioDto : EntityDto
    {
        public int EmpresaId { get; set; }

        public string Modulo { get; set; }

        public string Nombre { get; set; }

        public int RepositorioId { get; set; }
    }
}
