using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// A form of a module of a company, over a repository.
    /// </summary>
    public class FormularioDto : EntityDto
    {
    }
}
