/*
 * Input for acting on selected origin identifiers of one alert, with a required opinion.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp;
using Castle.Core;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public class SosAlertOriginIdentifierActionEditInput : IShouldInitialize
    {
        public SosAlertOriginIdentifierActionEditInput()
        {
            SelectedIds = Array.Empty<long>();
        }

        [Required]
        public long AlertId { get; set; }

        [Required]
        public long[] SelectedIds { get; set; }

        [Required]
        public string Opinion { get; set; }

        public bool AppendOpinionToAlertOpinion { get; set; }

        /// <summary>
        /// Initialize replaces a null SelectedIds with an empty array and trims Opinion, setting it
        /// to null when IsPresent reports false.
        /// </summary>
        public void Initialize()
        {
            SelectedIds ??= Array.Empty<long>();
            Opinion = Opinion.IsPresent() ? Opinion.Trim() : null;
        }
    }
}
