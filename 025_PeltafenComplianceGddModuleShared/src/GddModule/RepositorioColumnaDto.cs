using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// A column of a repository.
    /// </summary>
    public class RepositorioColumnaDto : EntityDto
    {
    }
}
