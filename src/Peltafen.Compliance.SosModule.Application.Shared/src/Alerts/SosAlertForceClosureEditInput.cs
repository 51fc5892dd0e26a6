/*
 * Input for force-closing a set of alerts under one required reason.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public class SosAlertForceClosureEditInput : IShouldNormalize
    {
        public SosAlertForceClosureEditInput()
        {
            AlertIds = Array.Empty<long>();
        }

        public long[] AlertIds { get; set; }
        [Required]
        public string ForceClosureReason { get; set; }

        public void Normalize()
        {
            // Keeps AlertIds a non-null array even when a caller sends null, so code can loop over
            // it without a null check.
            AlertIds ??= Array.Empty<long>();
        }
    }
}
