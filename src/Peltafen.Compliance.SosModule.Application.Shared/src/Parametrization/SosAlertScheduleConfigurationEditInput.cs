/*
 * Holds the create or edit form for an alert schedule. Normalize, run after validation, makes sure
 * the id list and the schedule object are never null. Name and the serialized alert list are
 * required.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;
using Peltafen.Compliance.Agent;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosAlertScheduleConfigurationEditInput : IShouldNormalize
    {
        /// <summary>
        /// Defaults the id list to empty for callers that never set it.
        /// </summary>
        public SosAlertScheduleConfigurationEditInput()
        {
            AlertConfigurations = new long[0];
        }

        public long[] AlertConfigurations { get; set; }

        public ScheduleBase ScheduleConfiguration { get; set; }

        public void Normalize()
        {
            // Resets a null that a client sent explicitly.
            if(AlertConfigurations == null)
            {
                AlertConfigurations = new long[0];
            }
            if(ScheduleConfiguration == null)
            {
                // A missing schedule becomes a default-constructed ScheduleBase instead of staying
                // null.
                ScheduleConfiguration = new ScheduleBase();
            }
        }

        public long? Id { get; set; }

        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        [Required]
        public string SerializedAlertConfigurations { get; set; }

        public string SerializedScheduleConfiguration { get; set; }
    }
}
