/*
 * Input for treating one alert: its required id, a qualification and an opinion.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public class SosAlertTreatmentEditInput
    {
        [Required]
        public long Id { get; set; }
        public SosAlertQualification Qualification { get; set; }
        public string Opinion { get; set; }
    }
}
