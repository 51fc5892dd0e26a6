using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.GddModule.GddApp.Dtos
{
    /// <summary>
    /// A dashboard widget of the Gdd application.
    /// </summary>
    public class DashboardWidgetDto : EntityDto
    {
    }
}
