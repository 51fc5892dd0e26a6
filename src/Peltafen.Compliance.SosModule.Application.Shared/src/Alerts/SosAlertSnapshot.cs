/*
 * Holds person accumulator snapshots in a collection created empty on first read, so the getter
 * never returns null, even after a null assignment.
 */
using System.Collections.ObjectModel;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public class SosAlertSnapshot
    {
        private Collection<SosAcumulatorSnapshot> _personAcumulators;
        public Collection<SosAcumulatorSnapshot> PersonAcumulators
        {
            get
            {
                _personAcumulators ??= new Collection<SosAcumulatorSnapshot>();
                return _personAcumulators;
            }
            set { _personAcumulators = value; }
        }
    }
}
