/*
 * Result of starting an alert workflow: the alert, a success flag and a message, all set by the
 * one constructor.
 */
namespace Peltafen.Compliance.SosModule.Alerts
{
    public partial class SosAlertStartWorkflowDto
    {
        public SosAlertStartWorkflowDto(SosAlertDto alert, bool succeeded, string message)
        {
            Alert = alert;
            Succeeded = succeeded;
            Message = message;
        }

        public SosAlertDto Alert { get; set; }
        public bool Succeeded { get; set; }
        public string Message { get; set; }
    }
}
