using Abp.Domain.Entities;

namespace Peltafen.Compliance.GddCore.GddDomain.Entities.App
{
    /// <summary>
    /// A dashboard widget of the Gdd application; mapped to and from DashboardWidgetDto.
    /// </summary>
    public class DashboardWidget : Entity
    {
    }
}
