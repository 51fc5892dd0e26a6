/*
 * Shows a capture configuration for one business, with full audit fields. It holds its import
 * entries, alert ids, risk-matrix choice and schedule both as objects and as serialized strings.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Agent;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosCaptureConfigurationDto : FullAuditedEntityDto<long>
    {
        public SosCaptureConfigurationImportCnfg[] ImportConfigurations { get; set; }

        public long[] AlertConfigurations { get; set; }

        public SosCaptureConfigurationRiskMatrixCnfg RiskMatrixConfiguration { get; set; }

        public ScheduleBase Schedule { get; set; }

        public string Name { get; set; }

        public SosBusinesses Business { get; set; }

        public string SerializedImportConfigurations { get; set; }

        public string SerializedAlertConfigurations { get; set; }

        public string SerializedRiskMatrixConfiguration { get; set; }

        public string SerializedScheduleConfiguration { get; set; }
    }
}
