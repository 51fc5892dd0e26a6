/*
 * Bundles an accumulator edit input with the operation types, the columns and the business
 * name/value pairs returned alongside it.
 */
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosAcumulatorConfigurationEditDto
    {
        public SosAcumulatorConfigurationEditInput Acumulador { get; set; }
        public DescriptiveDto[] TiposOperacion { get; set; }
        public SosAcumulatorColumn[] Columns { get; set; }
        public Abp.NameValue[] Businesses { get; set; }
    }
}
