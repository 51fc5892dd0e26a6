/*
 * Carries editable parametrization settings. The notification user and local currency ids are held
 * as strings, next to the lists of users and currencies returned alongside them.
 */
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule.Settings
{
    public class SosParametrizationSettingsEditDto
    {
        public string AutomationNotificationUserId { get; set; }
        public string MonedaLocalId { get; set; }
        public bool RemoveOpsIfTooManyErrorsDetected { get; set; }
        public UserListDto[] Users { get; set; }
        public SosMonedaDto[] Monedas { get; set; }
    }
}
