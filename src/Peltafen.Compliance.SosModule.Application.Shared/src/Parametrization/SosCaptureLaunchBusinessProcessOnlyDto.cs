/*
 * Carries what is needed to launch only the business process: the configuration, the pending
 * operation count, the business and the database names.
 */
namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosCaptureLaunchBusinessProcessOnlyDto
    {
        public SosCaptureConfigurationDto Configuration { get; set; }

        public int PendingOperationCount { get; set; }

        public SosBusinesses Business { get; set; }

        public string[] Databases { get; set; }
    }
}
