using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// An API call of a company.
    /// </summary>
    public class ApiDto : EntityDto
    {
    }
}
