/*
 * Bundles the capture configuration being edited with the choices a form offers: businesses as ABP
 * NameValue pairs, alerts, risk matrices and named import configurations.
 */
using Abp;
using Peltafen.Compliance.RiskMatrix.Parametrization;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosCaptureConfigurationEditDto
    {
        public SosCaptureConfigurationEditInput Item { get; set; }

        public NameValue[] Businesses { get; set; }

        public SosAlertConfigurationDto[] Alerts { get; set; }

        public MatrixConfigurationDto[] RiskMatrixes { get; set; }

        public SosCaptureConfigurationImportCnfgDto[] ImportConfigurations { get; set; }
    }
}
