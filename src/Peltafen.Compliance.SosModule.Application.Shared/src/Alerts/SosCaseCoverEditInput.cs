/*
 * Input that sets the cover text of a case.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public class SosCaseCoverEditInput : IShouldNormalize
    {
        [Required]
        public long Id { get; set; }
        public string Cover { get; set; }

        public void Normalize()
        {
            // Cover is trimmed when IsPresent reports true and otherwise stored as null.
            Cover = Cover.IsPresent() ? Cover.Trim() : null;
        }
    }
}
