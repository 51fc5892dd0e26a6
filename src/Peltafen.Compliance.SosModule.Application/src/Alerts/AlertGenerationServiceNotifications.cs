using System;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public class AlertGenerationServiceNotifications
    {
        public AlertGenerationServiceNotifications()
        {
            // Defaults are no-op delegates so callers can invoke either callback without a null
            // check; setting a property to null removes that guarantee.
            AlertGenerationProcessCompleted = () => { };
            StartWorkflowFailed = (c, a, v) => { };
        }

        public Action AlertGenerationProcessCompleted { get; set; }

        /// <summary>
        /// Receives the alert configuration, the alert and the validation error that kept its
        /// review workflow from starting.
        /// </summary>
        public Action<SosAlertConfigurationDto, SosAlert, ValidationException> StartWorkflowFailed { get; set; }
    }
}
