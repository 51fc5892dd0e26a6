/*
 * Request to create a risk map from a name of up to 2048 characters. Normalize trims the name, or
 * sets it to null when IsPresent is false.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.RoModule.Parametrization
{
    public class RoCreateRiskMapInput : IShouldNormalize
    {
        [Required]
        [MaxLength(2048)]
        public string Name { get; set; }

        public void Normalize()
        {
            Name = Name.IsPresent() ? Name.Trim() : null;
        }
    }
}
