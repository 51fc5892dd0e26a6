/*
 * Input listing intended alert ids; the constructor and Normalize both keep the array non-null,
 * the latter covering a null sent after construction.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public partial class SosIntendedAlertsListInput : IShouldNormalize
    {
        public SosIntendedAlertsListInput()
        {
            IntendedAlerts = Array.Empty<long>();
        }

        [Required]
        public long[] IntendedAlerts { get; set; }

        public void Normalize()
        {
            IntendedAlerts ??= Array.Empty<long>();
        }
    }
}
