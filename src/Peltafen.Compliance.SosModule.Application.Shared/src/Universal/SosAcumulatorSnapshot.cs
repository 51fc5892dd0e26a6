/*
 * Captures an accumulator's id, name, business and risk level with its per-period data. Data is
 * created empty on first read, and assigning null makes the next read create a fresh collection.
 */
using System.Collections.ObjectModel;

namespace Peltafen.Compliance.SosModule.Universal
{
    public class SosAcumulatorSnapshot
    {
        private Collection<SosAcumulatorSnapshotData> _data;

        public long Id { get; set; }
        public string Name { get; set; }
        public SosBusinesses Business { get; set; }

        // Nivel de riesgo del acumulador
        public int RiskLevel { get; set; }

        public Collection<SosAcumulatorSnapshotData> Data
        {
            get => _data ??= new Collection<SosAcumulatorSnapshotData>();
            set => _data = value;
        }
    }
}
