using Abp.Events.Bus;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// Raised when a customer's oficial de cuenta (account officer) changes.
    /// </summary>
    public class CustomerOficialCuentaChangedEventData : EventData
    {
        public int TenantId { get; set; }

        public long CustomerId { get; set; }

        public long PersonId { get; set; }

        public long? OldOficialCuentaId { get; set; }

        public long? NewOficialCuentaId { get; set; }
    }
}
