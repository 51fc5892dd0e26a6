/*
 * Pairs one operation type id with the accumulator operation applied to it.
 */
namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosAcumulatorConfigurationOpType
    {
        public long OpTypeId { get; set; }

        public SosAcumuladorOperationType Operation { get; set; }
    }
}
