using Abp.Events.Bus;

namespace Peltafen.Compliance.MultiTenancy
{
    /// <summary>
    /// Raised when the host moves a tenant to another edition.
    /// </summary>
    public class TenantEditionChangedEventData : EventData
    {
        public int TenantId { get; set; }

        public int? OldEditionId { get; set; }

        public int? NewEditionId { get; set; }
    }
}
