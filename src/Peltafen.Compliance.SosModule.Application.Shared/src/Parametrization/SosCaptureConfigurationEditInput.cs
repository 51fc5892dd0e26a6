/*
 * Holds the create or edit form for a capture configuration. Name, business and serialized imports
 * are required, and a null Id marks a new one. The structured members carry no validation
 * attributes.
 */
using System.ComponentModel.DataAnnotations;
using Peltafen.Compliance.Agent;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosCaptureConfigurationEditInput
    {
        public SosCaptureConfigurationImportCnfg[] ImportConfigurations { get; set; }

        public long[] AlertConfigurations { get; set; }

        public SosCaptureConfigurationRiskMatrixCnfg RiskMatrixConfiguration { get; set; }

        public ScheduleBase Schedule { get; set; }

        public long? Id { get; set; }

        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        [Required]
        public SosBusinesses Business { get; set; }

        /// <summary>
        /// Only the serialized imports are required. The other serialized members may be null.
        /// </summary>
        [Required]
        public string SerializedImportConfigurations { get; set; }

        public string SerializedAlertConfigurations { get; set; }

        public string SerializedRiskMatrixConfiguration { get; set; }

        public string SerializedScheduleConfiguration { get; set; }
    }
}
