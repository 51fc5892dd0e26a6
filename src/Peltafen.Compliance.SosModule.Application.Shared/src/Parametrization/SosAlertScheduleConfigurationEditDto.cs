/*
 * Pairs the schedule being edited with the alert configurations that can be chosen for it.
 */
namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosAlertScheduleConfigurationEditDto
    {
        public SosAlertScheduleConfigurationEditInput Item { get; set; }

        public SosAlertConfigurationDto[] Alerts { get; set; }
    }
}
